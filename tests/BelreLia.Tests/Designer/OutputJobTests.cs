using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Core.Printing;
using BelreLia.Models;
using BelreLia.Views;
using Labeling.Documents;
using Labeling.Rfid;

namespace BelreLia.Tests.Designer;

/// <summary>
/// A label's way out of the desktop program: export and print from the preview, RFID set in the
/// properties pane, a serial printer profile.
/// </summary>
public class OutputJobTests
{
    [Fact]
    public void A_fixed_chinese_text_exports_to_png_and_to_a_pdf_drawn_with_its_glyphs() => Ui.RunAsync(async () =>
    {
        await using var session = await DesktopSession.StartAsync();
        await session.SignInAsync();
        var exports = session.CaptureExports();
        var vm = session.Vm;
        // A new label's card has only its sample data source; none of its elements uses a field.
        vm.AddTextCommand.Execute(null);
        await session.Click(session.Designer.FindControl<Border>("PaperBorder")!);
        vm.ElementContentEditorText = "中";

        var preview = await OpenPreviewAsync(session);
        await ExportAsync(session, preview, exports, 0);
        await ExportAsync(session, preview, exports, 1);
        vm.ElementContentEditorText = "文";
        await ExportAsync(session, preview, exports, 1);

        Assert.Equal(["label.png", "label.pdf", "label.pdf"], exports.Select(e => e.FileName));
        using (var png = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(exports[0].Bytes)))
            Assert.Contains(RasterCommands.ToMonochrome(png).Bits, b => b != 0);
        // Each character is drawn as its own outline: a face without CJK glyphs draws the same box for both.
        Assert.NotEqual(exports[1].Bytes, exports[2].Bytes);
    });

    [Fact]
    public void Rfid_set_in_the_properties_pane_is_saved_reopened_written_by_the_printer_and_reported() => Ui.RunAsync(async () =>
    {
        await using var session = await DesktopSession.StartAsync();
        await session.SignInAsync();
        var vm = session.Vm;
        vm.AddTextCommand.Execute(null);
        await session.Click(session.Designer.FindControl<Border>("PaperBorder")!);
        vm.ElementContentEditorText = "RFID";
        vm.ClearSelection();
        // The pane's own buttons open it, with the properties rather than the assistant, when it isn't yet.
        if (!vm.IsPropertiesOpen) await vm.TogglePropertiesPageCommand.ExecuteAsync(null);
        if (vm.Assistant.IsOpen) vm.Assistant.ToggleCommand.Execute(null);
        await session.Click(session.Designer.FindControl<CheckBox>("RfidEnabledBox")!);
        session.Designer.FindControl<BelreLia.Controls.ExpansionPanel>("PanelRfid")!.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible).Text = "{EPC}";
        await session.Click(session.Designer.GetVisualDescendants().OfType<Button>().First(b => Equals(ToolTip.GetTip(b), Loc.T("Save"))));
        for (var i = 0; i < 100 && vm.CloudLabelId is null; i++) await session.Settle(2);

        vm.NewDocumentCommand.Execute(null);
        session.Designer.LoadCloudLabel(await session.Get<ILabelDocumentAppService>().GetWithContentAsync(vm.CloudLabelId!.Value));
        Assert.Equal((true, "{EPC}"), (vm.ActiveTemplate!.Rfid.Enabled, vm.ActiveTemplate.Rfid.Expression));
        // The EPC comes with the print data, from a field.
        const string epc = "3034257BF7194E4000000001";
        vm.BindFetchedDataToPreview = true;
        vm.ImportVariables("芯片", Core.DataSource.DataSourceType.CsvFile, ["EPC"], [new() { ["EPC"] = epc }]);
        PrinterConfig.Save(new PrinterProfile { Id = "zpl", Name = "ZPL", Kind = PrinterConnectionKind.Network, DeviceId = session.PrinterDeviceId, Language = PrinterLanguage.Zpl, Dpi = 203, IsDefault = true });
        PrinterConfig.Select("zpl");
        var rfid = session.Get<IRfidAppService>();
        Assert.False(await rfid.ExistsAsync(epc));

        var preview = await OpenPreviewAsync(session);
        await session.Click(preview.FindControl<Button>("PrintBtn")!);
        for (var i = 0; i < 200 && !(Directory.Exists(session.PrinterJobsDir) && Directory.EnumerateFiles(session.PrinterJobsDir).Any()); i++) await session.Settle(2);

        var job = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Assert.Single(Directory.GetFiles(session.PrinterJobsDir))));
        Assert.Contains("^RFW,H^FD" + epc, job);
        for (var i = 0; i < 100 && !await rfid.ExistsAsync(epc); i++) await session.Settle(2);
        Assert.True(await rfid.ExistsAsync(epc));
        PrinterConfig.Delete("zpl");
    });

    [Fact]
    public void A_serial_printer_on_a_typed_device_path_is_saved_and_edited_again() => Ui.RunAsync(async () =>
    {
        await using var session = await DesktopSession.StartAsync();
        await session.SignInAsync();
        var preview = await OpenPreviewAsync(session);
        await session.Click(preview.FindControl<Button>("PrinterManageBtn")!);
        await session.Settle();
        var settings = session.Window.GetVisualDescendants().OfType<PrinterSettingsDialog>().Single();
        await session.Click(settings.FindControl<Button>("AddPrinterBtn")!);
        var kinds = settings.FindControl<ComboBox>("KindCombo")!;
        kinds.SelectedIndex = kinds.Items.IndexOf(Loc.T("Printer:KindSerial"));
        var device = settings.FindControl<ComboBox>("DeviceCombo")!;
        device.Text = "/dev/pts/7";
        await session.Click(settings.FindControl<Button>("SaveBtn")!);

        var saved = Assert.Single(PrinterConfig.Printers, p => p.Kind == PrinterConnectionKind.Serial);
        Assert.Equal("/dev/pts/7", saved.DeviceId);
        // Opened again, the device the port list lacks is still in its box.
        await session.Click(settings.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, Loc.T("Printer:Edit"))));
        Assert.Equal("/dev/pts/7", device.Text);
        PrinterConfig.Delete(saved.Id);
    });

    internal static async Task<PreviewDialog> OpenPreviewAsync(DesktopSession session)
    {
        var open = session.Designer.GetVisualDescendants().OfType<Button>()
            .First(b => Equals(ToolTip.GetTip(b), Loc.T("PrintPreview")));
        await session.Click(open);
        await session.Settle();
        return session.Window.GetVisualDescendants().OfType<PreviewDialog>().Single();
    }

    private static async Task ExportAsync(DesktopSession session, PreviewDialog preview, List<(string, byte[])> exports, int format)
    {
        preview.FindControl<ComboBox>("FormatCombo")!.SelectedIndex = format;
        var count = exports.Count;
        await session.Click(preview.FindControl<Button>("ExportBtn")!);
        for (var i = 0; i < 100 && exports.Count == count; i++) await session.Settle(2);
        // The pointer moves off, so no tooltip is left over the button for the next click.
        session.Window.MouseMove(new Point(0, 0));
    }
}
