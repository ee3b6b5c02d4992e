using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Core.Printing;
using BelreLia.Models;
using BelreLia.Services.Auth;
using BelreLia.Services.Hosting;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.ViewModels;
using BelreLia.Views;
using Labeling.DesignerTickets;
using Labeling.Documents;
using Material.Icons;
using Membership;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Tests.Views;

/// <summary>
/// Library and session jobs of the desktop program against the stand-in server in process: launch
/// by designer ticket, the template library, category tabs with page setup, draft recovery, serial
/// numbers and the integration downloads.
/// </summary>
public class LibraryAndSessionJobTests
{
    [Fact]
    public void A_designer_ticket_opens_its_label_with_its_data_and_once_used_the_blank_designer() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        // A library label of the user, with a text bound to 品名.
        s.Server.Services.GetRequiredService<CurrentCall>().Set(new Caller(s.User, null, null));
        var content = DocumentStore.ToJson(new DocumentFile { Documents = { new DocumentDto { Templates = { new TemplateDto { Elements = { new ElementDto { Kind = "Text", Text = "{品名}", Width = 120, Height = 30 } } } } } } });
        var label = await s.Server.Services.GetRequiredService<LabelDocumentAppService>().CreateAsync(new CreateLabelDocumentDto { Name = "货品标签", ContentJson = content });
        using var http = new HttpClient { BaseAddress = new Uri(s.Server.Urls.First()) };
        var issued = await http.PostAsJsonAsync("/stand-in/tickets", new DesignerTicketContentDto { LabelId = label.Id, Data = { ["品名"] = "苹果" } });
        var ticket = (await issued.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ticket").GetString()!;

        DesignerLaunchArgs.Parse(["--ticket", ticket]);
        await s.SignInAsync();
        Assert.Equal(label.Id, s.Vm.CloudLabelId);
        Assert.Equal("苹果", Assert.IsType<TextElement>(Assert.Single(s.Vm.Elements)).DisplayText);

        // The same ticket again: the blank designer, not the label nor the draft it left.
        var json = DocumentStore.ToJson(s.Vm.CaptureDocumentFile());
        await s.Get<IAuthService>().LogoutAsync();
        await s.Settle();
        DesignerSessionStore.SaveDraft(label.Id, label.Name, null, json);
        DesignerLaunchArgs.Parse(["--ticket", ticket]);
        await s.SignInAsync();
        Assert.Null(s.Vm.CloudLabelId);
        Assert.Empty(s.Vm.Elements);
    });

    [Fact]
    public void A_template_used_from_the_library_becomes_a_label_that_opens_with_its_elements() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();

        await s.Click(s.Visible(b => ToolTip.GetTip(b) as string == Loc.T("Ui:TemplateLibrary"))!);
        var library = Assert.IsType<TemplateLibraryView>(s.Shell.Content);
        await s.Until(() => library.Templates!.Templates.Any(t => t.Name == "食品标签 60×40"), "the templates");
        await s.Click(s.Shell.GetVisualDescendants().OfType<Border>()
            .First(b => b.Classes.Contains("cloud-thumb-paper") && b.DataContext is TemplateCardItem { Name: "食品标签 60×40" }));
        await s.Until(() => library.Templates.IsPreviewOpen, "the big preview");
        await s.Click(s.Visible(b => b.Classes.Contains("apply-btn"), library)!);

        await s.Until(() => s.Shell.Content is MainView && s.Vm.CloudLabelId is not null, "the opened label");
        Assert.Equal(3, s.Vm.Elements.Count);
        Assert.Equal((60d, 40d), (s.Vm.ActiveTemplate!.WidthMm, s.Vm.ActiveTemplate.HeightMm));
        var saved = Assert.Single((await s.Get<ILabelDocumentAppService>().GetListAsync(new GetLabelDocumentListInput())).Items);
        Assert.Equal((s.Vm.CloudLabelId, "食品标签 60×40"), (saved.Id, saved.Name));
    });

    [Fact]
    public void A_saved_label_gets_its_category_tab_and_page_setup_resizes_it_until_undone() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        await s.Click(s.Visible(b => ReferenceEquals(b.Command, s.Vm.AddTextCommand))!);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);

        await s.Click(s.Visible(b => ToolTip.GetTip(b) as string == Loc.T("Save"))!);
        await s.Until(() => s.Vm.CloudLabelId is not null, "the save");
        var tab = Assert.Single(s.Vm.LabelCategories);
        Assert.Equal((s.Vm.CloudLabelId, s.Vm.CloudLabelName, true), (tab.Id, tab.Name, tab.IsActive));
        Assert.True(s.Designer.FindControl<Grid>("CategoryTabsHost")!.IsVisible);

        var page = s.Vm.ActiveTemplate!;
        var size = (page.WidthMm, page.HeightMm);
        await s.Click(s.Visible(b => ToolTip.GetTip(b) as string == Loc.T("Ui:LabelSettingsMenu"))!);
        var setup = s.Window.GetVisualDescendants().OfType<PageSetupControl>().Single();
        setup.FindControl<NumericUpDown>("WidthBox")!.Value = 80;
        setup.FindControl<NumericUpDown>("HeightBox")!.Value = 50;
        await s.Click(setup.FindControl<Button>("OkBtn")!);
        Assert.Equal((80d, 50d), (page.WidthMm, page.HeightMm));

        await s.Click(s.Visible(b => ReferenceEquals(b.Command, s.Vm.UndoCommand))!);
        Assert.Equal(size, (page.WidthMm, page.HeightMm));
    });

    [Fact]
    public void A_draft_left_by_a_killed_session_is_restored_when_the_next_one_signs_in() => Ui.RunAsync(async () =>
    {
        DesignerSessionStore.DesignerDraft draft;
        await using (var killed = await DesktopSession.StartAsync())
        {
            await killed.SignInAsync();
            await killed.Click(killed.Visible(b => ReferenceEquals(b.Command, killed.Vm.AddTextCommand))!);
            await killed.Click(killed.Designer.FindControl<Border>("PaperBorder")!);
            killed.Vm.ElementContentEditorText = "未保存的改动";
            // The designer writes its draft once the edits have settled.
            await killed.Until(() => DesignerSessionStore.TryLoadDraft()?.Json.Contains("未保存的改动") == true, "the draft");
            draft = DesignerSessionStore.TryLoadDraft()!;
        }

        await using var s = await DesktopSession.StartAsync();
        // The draft file as the killed session left it.
        DesignerSessionStore.SaveDraft(draft.LabelId, draft.LabelName, draft.ActiveTemplateName, draft.Json);
        await s.SignInAsync();

        Assert.Equal("未保存的改动", Assert.IsType<TextElement>(Assert.Single(s.Vm.Elements)).Text);
        Assert.Null(s.Vm.CloudLabelId);
    });

    [Fact]
    public void A_serial_number_set_advances_with_a_print_is_kept_by_a_new_session_and_resets() => Ui.RunAsync(async () =>
    {
        // The serial counters live in the user's application data; the test's own folder here.
        var config = Directory.CreateTempSubdirectory("serial-config-").FullName;
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            await using (var first = await DesktopSession.StartAsync())
            {
                await first.SignInAsync();
                PrinterConfig.Save(new PrinterProfile { Id = "p1", Name = "Zebra1", Kind = PrinterConnectionKind.Network, DeviceId = first.PrinterDeviceId, Language = PrinterLanguage.Zpl, Dpi = 203 });
                var serial = await AddSerialAsync(first);
                Assert.Equal("SN-000001", serial.PreviewValue);

                await first.Click(first.Visible(b => Equals(b.Content, Loc.T("Msg:MiscSetSerialNumberValue")))!);
                var box = first.Window.GetVisualDescendants().OfType<TextBox>().Last(t => t.Text == "SN-000001");
                box.Text = "SN-000005";
                await first.Click(first.Visible(b => Equals(b.Content, Loc.T("Labels:Ok")), first.Window)!);
                Assert.Equal("SN-000005", serial.PreviewValue);

                await first.Click(first.Visible(b => ToolTip.GetTip(b) as string == Loc.T("PrintPreview"))!);
                var preview = first.Window.GetVisualDescendants().OfType<PreviewDialog>().Single();
                // Printing takes real data: one record, imported from a file for this print.
                byte[] csv = "品名\n苹果\n"u8.ToArray();
                PlatformFilePicker.PickOverride = _ => Task.FromResult<IReadOnlyList<PickedFile>>([new PickedFile("1", "货品.csv", csv.Length, Preloaded: csv)]);
                preview.FindControl<ComboBox>("PreviewDataSourceCombo")!.SelectedIndex = 2;
                await first.Settle();
                PlatformFilePicker.PickOverride = null;
                await first.Click(preview.FindControl<Button>("PrintBtn")!);
                await first.Until(() => Directory.Exists(first.PrinterJobsDir) && Directory.GetFiles(first.PrinterJobsDir).Length == 1, "the printed label");
                await first.Until(() => serial.PreviewValue == "SN-000006", "the next serial");
            }

            await using var s = await DesktopSession.StartAsync();
            await s.SignInAsync();
            var kept = await AddSerialAsync(s);
            Assert.Equal("SN-000006", kept.PreviewValue);

            await s.Click(s.Visible(b => ReferenceEquals(b.Command, s.Vm.ResetSerialCommand))!);
            Assert.Equal("SN-000001", kept.PreviewValue);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            Directory.Delete(config, recursive: true);
        }
    });

    [Fact]
    public void The_integration_downloads_list_their_items_and_report_the_content_the_program_lacks() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        s.SetLevel(MemberLevels.Enterprise); // the menu row's gate
        await s.SignInAsync();

        await s.ClickMoreMenuRow(MaterialIconKind.DownloadOutline);
        var dialog = s.Window.GetVisualDescendants().OfType<IntegrationDownloadDialog>().Single();
        var rows = dialog.FindControl<ItemsControl>("DownloadList")!;
        Assert.Equal(5, rows.ItemCount);
        Assert.All(rows.Items.Cast<IntegrationDownloadItem>(), i => Assert.Equal("随包内容缺失", i.SizeText));

        await s.Click(s.Visible(b => b.Content as string == Loc.T("Integration:Download"), rows.ContainerFromIndex(0))!);
        await s.Until(() => dialog.FindControl<TextBlock>("DownloadStatus")!.Text == "「Web JS SDK」随包内容缺失，请重新安装或联系研发。", "the report");
    });

    private static async Task<SerialElement> AddSerialAsync(DesktopSession s)
    {
        await s.Click(s.Visible(b => ReferenceEquals(b.Command, s.Vm.AddSerialCommand))!);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        return Assert.IsType<SerialElement>(Assert.Single(s.Vm.Elements));
    }

}
