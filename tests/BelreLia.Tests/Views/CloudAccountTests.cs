using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Models;
using BelreLia.Services.Enterprise;
using BelreLia.ViewModels;
using BelreLia.Views;
using Enterprise.Enterprises;
using Enterprise.Members;
using Labeling.Documents;
using Labeling.PrintJobs;
using Material.Icons;
using Membership;
using Microsoft.Extensions.DependencyInjection;
using Payment;
using BelreLia.StandIn.Server.Services.Membership;

namespace BelreLia.Tests.Views;

/// <summary>
/// Cloud and account jobs of the desktop program against the stand-in server in process: the
/// enterprise members pager, a top-up order, the assistant's chat, the print job hall, My Labels,
/// the draft of a saved label, the font library and the support tickets.
/// </summary>
public class CloudAccountTests
{
    [Fact]
    public void Enterprise_members_page_through_the_dialog() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        s.SetLevel(MemberLevels.Enterprise);
        var enterprise = await s.Get<IEnterpriseAppService>().CreateAsync(new CreateEnterpriseDto { Name = "分页企业" });
        var store = s.Get<IEnterpriseContextStore>();
        store.Switch(enterprise.Id, enterprise.Name);
        // 20 seats: the owner and 19 sub-users; one of them disabled frees the seat of a 21st member.
        var members = s.Get<IEnterpriseMemberAppService>();
        for (var i = 1; i <= 20; i++)
        {
            var member = await members.CreateSubUserAsync(new CreateSubUserDto { UserName = $"user{i:D2}", Password = "secret1" });
            if (i == 19) await members.DisableAsync(member.Id);
        }
        store.Switch(null, string.Empty);

        await s.ClickMoreMenuRow(MaterialIconKind.OfficeBuildingOutline);
        var dialog = s.Window.GetVisualDescendants().OfType<EnterpriseDialog>().Single();
        Button? Enter() => Visible(dialog, b => b.Tag is Guid id && id == enterprise.Id);
        await s.Until(() => Enter() is not null, "the enterprise's row");
        await s.Click(Enter()!);
        var page = dialog.FindControl<TextBlock>("MemberPageText")!;
        var previous = dialog.FindControl<Button>("MemberPrevButton")!;
        var next = dialog.FindControl<Button>("MemberNextButton")!;
        await s.Until(() => page.Text == "第 1 / 2 页｜共 21 名成员", "the first page");
        Assert.False(previous.IsEnabled);
        Assert.True(next.IsEnabled);

        next.BringIntoView(); // the pager sits below the first page of members
        await s.Click(next);

        await s.Until(() => page.Text == "第 2 / 2 页｜共 21 名成员", "the second page");
        Assert.True(previous.IsEnabled);
        Assert.False(next.IsEnabled);
        Assert.False(dialog.FindControl<TextBlock>("MemberEmptyText")!.IsVisible);
    });

    [Fact]
    public void A_top_up_order_shows_its_QR_code_and_stays_unpaid() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();

        await s.ClickMoreMenuRow(MaterialIconKind.Crown);
        var dialog = s.Window.GetVisualDescendants().OfType<MembershipDialog>().Single();
        Button? PointsTab() => Visible(dialog, b => b.Classes.Contains("level-tab") && b.Content as string == Loc.T("Member:BuyPoints"));
        await s.Until(() => PointsTab() is not null, "the points tab");
        await s.Click(PointsTab()!);
        await s.Click(dialog.FindControl<WrapPanel>("PresetPanel")!.Children.OfType<Button>().First());
        var qr = dialog.FindControl<Image>("QrImage")!;
        await s.Until(() => dialog.FindControl<TextBlock>("OrderNoText")!.Text is { Length: > 0 }, "the order");

        Assert.NotNull(qr.Source);
        Assert.True(qr.IsEffectivelyVisible);

        await s.Click(Visible(dialog, b => b.Content as string == Loc.T("Member:RefreshStatus"))!);
        var status = dialog.FindControl<TextBlock>("StatusText")!;
        await s.Until(() => status.Text == Loc.T("Msg:EntOrderAwaitingPayment"), "the refreshed order");
        Assert.Equal("状态：" + OrderStatus.GetDisplayName(OrderStatus.Pending), dialog.FindControl<TextBlock>("OrderStatusText")!.Text);
    });

    [Fact]
    public void A_chat_question_on_an_empty_label_gets_the_stand_in_reply() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        s.SetLevel(MemberLevels.Member); // the assistant's gate
        s.Server.Services.GetRequiredService<MembershipState>().GrantPoints(s.User.Id, 100); // and its charge
        var vm = s.Vm;

        await s.Click(Visible(s.Designer, b => ReferenceEquals(b.Command, vm.OpenAssistantTabCommand))!);
        s.Designer.FindControl<TextBox>("AssistantInput")!.Text = "这张标签适合放什么？";
        await s.Click(Visible(s.Designer, b => ReferenceEquals(b.Command, vm.Assistant.SubmitCommand))!);

        await s.Until(() => !vm.Assistant.IsBusy && vm.Assistant.Messages.Any(m => !m.IsUser), "the reply");
        Assert.StartsWith("（替身服务，没有真实 AI）这是第 1 个问题：「这张标签适合放什么？」", vm.Assistant.Messages.Last().Text);
    });

    [Fact]
    public void A_template_photo_whose_parse_fails_keeps_its_instruction_unsent() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync(); // no points: the stand-in refuses the parse
        var assistant = s.Vm.Assistant;
        assistant.ImagePicker = () => Task.FromResult<PickedFile?>(new PickedFile("photo", "photo.png", 4, Preloaded: [1, 2, 3, 4]));

        await s.Click(Visible(s.Designer, b => ReferenceEquals(b.Command, s.Vm.OpenAssistantTabCommand))!);
        await s.Click(Visible(s.Designer, b => ReferenceEquals(b.Command, assistant.PickTemplatePhotoCommand))!);
        await s.Click(Visible(s.Designer, b => ReferenceEquals(b.Command, assistant.SubmitCommand))!);

        await s.Until(() => !assistant.IsBusy && assistant.Messages.Any(m => m.Text.StartsWith("解析失败")), "the failed parse");
        Assert.Equal(Loc.T("Msg:AiPhotoTemplateInstruction"), assistant.InputText);
        Assert.DoesNotContain(assistant.Messages, m => m.IsUser);
    });

    [Fact]
    public void A_failed_claim_in_the_hall_keeps_its_message() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        s.SetLevel(MemberLevels.Enterprise); // the print job hall's gate
        using var http = new HttpClient { BaseAddress = new Uri(s.Server.Urls.First()) };
        var queued = await http.PostAsJsonAsync("/stand-in/print-jobs", new { labelCategory = s.Vm.ActiveDocument!.Name, labelName = s.Vm.ActiveTemplate!.Name });
        var job = (await queued.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<PrintJobDto>())!;

        await s.ClickMoreMenuRow(MaterialIconKind.PrinterOutline);
        var hall = s.Window.GetVisualDescendants().OfType<PrintJobsDialog>().Single();
        var list = hall.FindControl<ListBox>("JobList")!;
        await s.Until(() => list.ItemCount == 1, "the queued job");
        // Another client claims the job first.
        await s.Get<IPrintJobAppService>().ClaimAsync(job.Id, new ClaimPrintJobDto { ClientName = "other" });
        await s.Click(list.ContainerFromIndex(0)!);
        await s.Click(Visible(hall, b => b.Content as string == Loc.T("PrintJob:ClaimAndPrint"))!);

        // The list refreshes (the job is no longer pending) and the message stays.
        await s.Until(() => list.ItemCount == 0, "the refreshed list");
        Assert.StartsWith("处理任务失败：", hall.FindControl<TextBlock>("HintText")!.Text);
    });

    [Fact]
    public void My_labels_moves_a_label_into_a_folder_through_the_card_row() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var labels = s.Get<ILabelDocumentAppService>();
        var folder = await labels.CreateFolderAsync(new CreateLabelFolderDto { Name = "成品" });
        var content = DocumentStore.ToJson(new DocumentFile { Documents = { new DocumentDto { Name = "标签", Templates = { new TemplateDto { WidthMm = 50, HeightMm = 30 } } } } });
        foreach (var name in new[] { "甲", "乙" })
            await labels.CreateAsync(new CreateLabelDocumentDto { Name = name, ContentJson = content });

        await s.Click(Visible(s.Designer, b => ToolTip.GetTip(b) as string == Loc.T("Ui:MyLabels"))!);
        var view = s.Designer.GetVisualDescendants().OfType<MyLabelsView>().Single();
        var myLabels = view.Labels!;
        await s.Until(() => myLabels.Labels.Count == 2, "the two labels");
        // The first card: the second one sits to its right.
        var item = myLabels.Labels[0];
        var card = view.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("cloud-card") && b.DataContext == item);
        var more = Visible(card, b => b.Classes.Contains("card-more"))!;
        async Task Menu(string header)
        {
            await s.Click(more);
            ((MenuFlyout)more.Flyout!).Items.OfType<MenuItem>().First(m => m.Header as string == header)
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            more.Flyout.Hide();
            await s.Settle();
        }

        await Menu(Loc.T("Labels:MoveTo"));
        card.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = myLabels.MoveTargets.ToList().FindIndex(f => f.Id == folder.Id);
        await s.Click(Visible(card, b => b.Content as string == Loc.T("Labels:Ok"))!);

        await s.Until(() => item.FolderId == folder.Id, "the move");
        Assert.Equal(folder.Id, (await labels.GetWithContentAsync(item.Id)).FolderId);

        // The count follows a copy.
        await Menu(Loc.T("Labels:Duplicate"));
        await s.Until(() => myLabels.Labels.Count == 3, "the copy");
        Assert.Equal("共 3 个标签", myLabels.StatusText);
    });

    [Fact]
    public void A_saved_new_label_draft_carries_its_id() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var vm = s.Vm;
        await s.Click(Visible(s.Designer, b => ReferenceEquals(b.Command, vm.AddTextCommand))!);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);

        await s.Click(Visible(s.Designer, b => ToolTip.GetTip(b) as string == Loc.T("Save"))!);

        await s.Until(() => vm.CloudLabelId is not null, "the save");
        Assert.Equal(vm.CloudLabelId, DesignerSessionStore.TryLoadDraft()?.LabelId);
    });

    [Fact]
    public void A_font_import_prompts_for_membership_at_the_free_level_and_a_members_font_is_listed_and_applied() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var vm = s.Vm;
        vm.AddTextCommand.Execute(null);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        var fonts = s.Designer.FindControl<ComboBox>("FontBarFamilyBox")!;
        void Import() => fonts.SelectedItem = fonts.Items.OfType<FontPickerEntry>().Single(f => f.Action == FontPickerActionKind.ImportFont);
        await s.Until(() => vm.IsFontLibraryLocked, "the refused font library");

        Import();
        await s.Until(() => s.Window.GetVisualDescendants().OfType<MembershipDialog>().Any(), "the membership prompt");
        s.SetLevel(MemberLevels.Member);
        // Closing the prompt reads the font library again.
        await s.Click(Visible(s.Window, b => b.Classes.Contains("mud-dialog-close"))!);
        await s.Until(() => !vm.IsFontLibraryLocked, "the member's font library");
        using var stream = new MemoryStream();
        using (var asset = AssetLoader.Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/Inter-Regular.ttf")))
            asset.CopyTo(stream);
        var font = stream.ToArray();
        PlatformFilePicker.PickOverride = _ => Task.FromResult<IReadOnlyList<PickedFile>>([new PickedFile("1", "Inter-Regular.ttf", font.Length, Preloaded: font)]);
        try
        {
            Import();
            await s.Until(() => vm.FormatFontFamily == "fonts:designer#Inter", "the imported font");
        }
        finally
        {
            PlatformFilePicker.PickOverride = null;
        }

        Assert.Equal("fonts:designer#Inter", Assert.IsType<TextElement>(vm.SelectedElement).FontFamily);
        Assert.Contains(fonts.Items.OfType<FontPickerEntry>(), f => f.FontName == "fonts:designer#Inter");
    });

    [Fact]
    public void My_tickets_refuses_a_new_ticket_at_the_free_level_and_a_members_ticket_is_created_replied_to_and_closed() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        await s.ClickMoreMenuRow(MaterialIconKind.TicketOutline);
        var dialog = s.Window.GetVisualDescendants().OfType<SupportTicketsDialog>().Single();
        T Find<T>(string name) where T : Control => dialog.FindControl<T>(name)!;
        var create = Find<Button>("NewButton");
        await s.Until(() => Find<TextBlock>("QuotaHintText").IsVisible, "the free level's quota");
        Assert.False(create.IsEnabled);

        s.SetLevel(MemberLevels.Member);
        await s.Click(Find<Button>("RefreshButton"));
        await s.Until(() => create.IsEnabled, "the member's quota");
        await s.Click(create);
        Find<TextBox>("ContentBox").Text = "第二张开始偏 2 mm";
        var submit = Visible(dialog, b => b.Content as string == Loc.T("Ticket:SubmitTicket"))!;
        await s.Click(submit);
        Assert.Equal(Loc.T("Msg:PrintTitleAndDescriptionRequired"), Find<TextBlock>("StatusText").Text);
        Find<TextBox>("TitleBox").Text = "打印偏移";
        await s.Click(submit);
        var rows = Find<StackPanel>("TicketListPanel");
        await s.Until(() => rows.Children.Count == 1 && Find<DockPanel>("ListView").IsVisible, "the created ticket");

        await s.Click((Button)rows.Children[0]);
        await s.Until(() => Find<DockPanel>("DetailView").IsVisible, "the ticket's thread");
        Find<TextBox>("ReplyBox").Text = "换了纸也一样";
        await s.Click(Find<Button>("ReplyButton"));
        await s.Until(() => Find<StackPanel>("ThreadPanel").Children.Count == 2, "the reply");
        await s.Click(Find<Button>("CloseTicketButton"));

        await s.Until(() => Find<Border>("DetailClosedBox").IsVisible, "the closed ticket");
        Assert.False(Find<Button>("ReplyButton").IsEnabled);
    });

    private static Button? Visible(Visual root, Func<Button, bool> match) =>
        root.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && match(b));
}
