using Avalonia.Controls;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.Validation;
using BelreLia.Models;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.Tests.Designer;
using BelreLia.Views;
using Labeling.Rfid;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Tests.Views;

/// <summary>
/// The label's checks in the desktop program: validation and its gate before export, the
/// compliance check and report, and binding scanned TIDs to written EPCs.
/// </summary>
public class CheckJobTests
{
    [Fact]
    public void Validation_lists_an_empty_text_and_a_bad_ean13_and_the_export_goes_on_only_when_the_user_says_so() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var exports = s.CaptureExports();
        var paper = s.Designer.FindControl<Border>("PaperBorder")!;
        s.Vm.AddTextCommand.Execute(null);
        await s.Click(paper);
        s.Vm.ElementContentEditorText = "";
        s.Vm.AddBarcodeCommand.Execute(null);
        await s.Click(paper);
        var barcode = Assert.IsType<BarcodeElement>(s.Vm.SelectedElement);
        barcode.Symbology = "EAN13";
        barcode.Value = "6901234567891";

        await s.Click(Tipped(s.Designer, Loc.T("Ui:Validate")));
        var result = s.Window.GetVisualDescendants().OfType<ValidationResultDialog>().Single();
        var issues = result.FindControl<ListBox>("IssuesList")!.Items.Cast<ValidationIssue>();
        Assert.Equal(["文本 内容不能为空", "EAN-13 校验位不正确"], issues.Select(i => i.Message));
        await s.Click(result.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("Db:CloseButton"))));

        var preview = await OutputJobTests.OpenPreviewAsync(s);
        foreach (var button in new[] { "CancelBtn", "SaveDeleteBtn" })
        {
            await s.Click(preview.FindControl<Button>("ExportBtn")!);
            await s.Click(s.Window.GetVisualDescendants().OfType<ConfirmDialogControl>().Single().FindControl<Button>(button)!);
            await s.Settle();
        }

        Assert.Equal(["label.png"], exports.Select(e => e.FileName));
    });

    [Fact]
    public void A_compliance_check_is_logged_on_the_server_and_its_report_is_refused_at_the_free_level() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var logs = s.Server.Services.GetRequiredService<ComplianceAppService>();
        // A Data Matrix kept selected keeps its type through the preview, and the check reads it.
        s.Vm.AddBarcodeCommand.Execute(null);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        var barcode = Assert.IsType<BarcodeElement>(s.Vm.SelectedElement);
        barcode.Symbology = "DataMatrix";
        barcode.Value = "0109506000134352";
        Assert.Equal(barcode.Height, barcode.Width, 2);
        var preview = await OutputJobTests.OpenPreviewAsync(s);
        var check = preview.FindControl<Button>("ComplianceCheckButton")!;
        check.BringIntoView();

        await s.Click(check);
        var dialog = s.Window.GetVisualDescendants().OfType<ComplianceDialog>().Single();
        await s.Until(() => logs.Logs.Count == 1, "the check's log");
        Assert.Equal("DataMatrix", barcode.Symbology);
        Assert.DoesNotContain(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("标签里没有 DataMatrix") == true);
        var report = dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("Preview:ComplianceReport")));
        report.BringIntoView();
        await s.Click(report);

        var locked = Loc.T("Preview:ComplianceReportLocked");
        await s.Until(() => dialog.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == locked && t.IsVisible), "the gate's message");
    });

    [Fact]
    public void Scanned_tids_are_bound_to_written_epcs_and_an_unknown_epc_is_skipped_with_its_reason() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var written = Assert.Single((await s.Get<IRfidAppService>().AllocateAsync(new RfidEpcAllocationInput
        {
            TemplateCode = "盒贴", Count = 1, Encoding = "RawHex", BitLength = 96, Prefix = "30",
        })).Epcs);
        const string unknown = "3034257BF7194E4000000099";

        await s.Click(Tipped(s.Designer, Loc.T("Ui:RfidReadTid")));
        var dialog = s.Window.GetVisualDescendants().OfType<RfidTidDialog>().Single();
        dialog.FindControl<TextBox>("ScanInput")!.Text = $"{written},E28011606000020812345678\n{unknown},E28011606000020812345679\n";
        await s.Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("Ui:RfidTidSubmit"))));

        var result = dialog.FindControl<TextBlock>("ResultText")!;
        await s.Until(() => !string.IsNullOrEmpty(result.Text), "the binding's result");
        Assert.Equal($"已绑定 1 条，跳过 1 条。 第一条被跳过的： {unknown} / 找不到对应的标签记录（{unknown}）", result.Text);
    });

    private static Button Tipped(Control root, string tip) =>
        root.GetVisualDescendants().OfType<Button>().First(b => Equals(ToolTip.GetTip(b), tip) && b.IsEffectivelyVisible);
}
