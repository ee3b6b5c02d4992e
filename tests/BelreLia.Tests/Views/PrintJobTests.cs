using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Core.Printing;
using BelreLia.Services.Hosting;
using BelreLia.StandIn.Server.Devices;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.Tests.Designer;
using BelreLia.Views;
using Labeling.DesignerTickets;
using Labeling.Documents;
using Labeling.Integrations;
using Membership;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BelreLia.Tests.Views;

/// <summary>
/// Printing as the desktop joins it: the preview's pages and sheet layout, printing through the
/// local print plugin when no printer profile is set, the print records of a print, quick print from
/// My Labels, and a launch that prints at once (command line or designer ticket) on the raw printer stand-in.
/// </summary>
public class PrintJobTests
{
    [Fact]
    public void A_csv_imported_in_the_preview_gives_a_page_per_record_and_a_manual_3x2_sheet_keeps_its_margin_and_gaps() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var preview = await PreviewOfThreeRecordsAsync(s);
        var record = preview.FindControl<TextBlock>("RecordText")!;
        Assert.Equal("1 / 3", record.Text);
        Assert.Equal(3, Pages(preview).Select(p => Convert.ToBase64String(Png(p))).Distinct().Count());
        await s.Click(preview.FindControl<Button>("NextRecordBtn")!);
        Assert.Equal(("2 / 3", 2), (record.Text, Pages(preview).Count));
        await s.Click(preview.FindControl<Button>("LastRecordBtn")!);
        Assert.Equal("3 / 3", record.Text);
        Assert.False(preview.FindControl<Button>("NextRecordBtn")!.IsEnabled);
        await s.Click(preview.FindControl<Button>("FirstRecordBtn")!);

        // A4 landscape, 3 rows × 2 columns by hand, 10 mm margin, 5 mm gaps: the three records
        // fill the first three cells, whose outlines span from the margin past the gaps.
        preview.FindControl<ComboBox>("PaperCombo")!.SelectedIndex = 2;
        preview.FindControl<NumericUpDown>("RowsBox")!.Value = 3;
        preview.FindControl<NumericUpDown>("ColumnsBox")!.Value = 2;
        preview.FindControl<NumericUpDown>("MarginBox")!.Value = 10;
        preview.FindControl<NumericUpDown>("SpacingBox")!.Value = 5;
        await s.Settle();
        var (w, h) = (s.Vm.PageWidthMm, s.Vm.PageHeightMm);
        var sheet = Assert.Single(Pages(preview));
        var cells = OutlineMm(sheet, 297);
        Assert.Equal(10, cells.Left, 0.5);
        Assert.Equal(10, cells.Top, 0.5);
        Assert.Equal(10 + 2 * w + 5, cells.Right, 0.5);
        Assert.Equal(10 + 2 * h + 5, cells.Bottom, 0.5);
    });

    [Fact]
    public void A_print_from_the_preview_reaches_the_printer_at_the_free_level_and_records_each_page_at_level_2() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await UserPreferencesTests.SavePreferencesAsync(s);
        await s.SignInAsync();
        var preview = await PreviewOfThreeRecordsAsync(s);
        var records = s.Server.Services.GetRequiredService<PrintRecordAppService>();
        int Printed() => Directory.Exists(s.PrinterJobsDir) ? Directory.GetFiles(s.PrinterJobsDir).Length : 0;
        var hint = preview.FindControl<TextBlock>("HintText")!;

        await s.Click(preview.FindControl<Button>("PrintBtn")!);
        await s.Until(() => Printed() == 3 && hint.Text?.StartsWith("已发送到 Zebra1") == true, "the free level's print");
        Assert.Equal(0, records.Count);

        s.SetLevel(MemberLevels.Professional);
        await s.Click(preview.FindControl<Button>("PrintBtn")!);
        await s.Until(() => Printed() == 6 && records.Count == 3, "the records of the second print");
        await s.Settle();
        Assert.Equal(3, records.Count);
    });

    [Fact]
    public void Without_a_printer_profile_print_sends_the_pages_to_the_print_plugin_and_says_when_it_is_down() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync(pluginPort: 17890);
        await s.SignInAsync();
        s.Vm.AddTextCommand.Execute(null);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        s.Vm.ElementContentEditorText = "插件";
        var preview = await OutputJobTests.OpenPreviewAsync(s);
        var plugin = s.Server.Services.GetRequiredService<PrintPlugin>();

        await s.Click(preview.FindControl<Button>("PrintBtn")!);
        await s.Until(() => Directory.GetFiles(plugin.PagesDirectory, "*.json").Length == 1, "the plugin's job");
        var job = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(plugin.PagesDirectory, "*.json")[0])).RootElement;
        Assert.Equal((100, 60), (job.GetProperty("widthMm").GetDouble(), job.GetProperty("heightMm").GetDouble()));
        using (var page = new Bitmap(Path.Combine(plugin.PagesDirectory, Assert.Single(job.GetProperty("pages").EnumerateArray()).GetString()!)))
            Assert.Contains(RasterCommands.ToMonochrome(page).Bits, b => b != 0);

        await plugin.StopAsync(CancellationToken.None);
        await s.Click(preview.FindControl<Button>("PrintBtn")!);
        var hint = preview.FindControl<TextBlock>("HintText")!;
        await s.Until(() => hint.Text!.StartsWith("连不上本地打印插件"), "the plugin's absence");
        Assert.True(preview.FindControl<Button>("DownloadPluginBtn")!.IsVisible);
    });

    [Fact]
    public void Quick_print_from_my_labels_prints_the_label_with_its_data_source_profiles_data() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        s.SetLevel(MemberLevels.Professional);
        await SavePrinterAndLabelAsync(s);
        await s.SignInAsync();
        await s.Get<IExternalIntegrationAppService>().CreateAsync(new CreateExternalIntegrationDto
        {
            Name = "货品库", Kind = ExternalIntegrationKinds.Database, DbType = "sqlserver",
            ConnectionString = "Server=db;Database=Goods", Sql = "SELECT TOP 1 code FROM goods",
        });

        await s.Click(s.Designer.GetVisualDescendants().OfType<Button>().First(b => Equals(ToolTip.GetTip(b), Loc.T("Ui:MyLabels")) && b.IsEffectivelyVisible));
        var labels = s.Designer.GetVisualDescendants().OfType<MyLabelsView>().Single();
        await s.Until(() => labels.Labels!.Labels.Count == 1, "the label");
        var more = labels.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("card-more") && b.IsEffectivelyVisible);
        await s.Click(more);
        ((MenuFlyout)more.Flyout!).Items.OfType<MenuItem>().Single(m => Equals(m.Header, "快捷打印")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        more.Flyout.Hide();
        await s.Until(() => s.Window.GetVisualDescendants().OfType<QuickPrintDialog>().SingleOrDefault()?.PrintBtn.IsEnabled == true, "the profile");
        await s.Click(s.Window.GetVisualDescendants().OfType<QuickPrintDialog>().Single().PrintBtn);

        Assert.Equal("code-1", await PrintedQrAsync(s));
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_launch_to_auto_print_sends_the_label_with_the_given_data_to_the_printer(bool byTicket) => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await SavePrinterAndLabelAsync(s);
        var ticket = s.Server.Services.GetRequiredService<DesignerTicketAppService>().Issue(new DesignerTicketContentDto
        {
            LabelName = "货品码", Data = { ["code"] = "A-17" }, AutoPrint = true,
        }, TimeSpan.FromMinutes(1)).Ticket;
        // As the desktop's Program reads its command line before the window opens.
        DesignerLaunchArgs.Parse(byTicket ? ["--ticket", ticket] : ["--label", "货品码", "--data", "code=A-17", "--auto-print"]);
        try
        {
            await s.SignInAsync();
        }
        finally
        {
            DesignerLaunchArgs.Clear();
        }

        Assert.Equal("A-17", await PrintedQrAsync(s));
    });

    /// <summary>The network printer profile of the preferences, and the library label 货品码: a QR code of the field code.</summary>
    private static async Task SavePrinterAndLabelAsync(DesktopSession s)
    {
        await UserPreferencesTests.SavePreferencesAsync(s);
        var qr = new ElementDto { Kind = "Barcode", Symbology = "QRCode", Value = "{code}", X = 20, Y = 20, Width = 150, Height = 150 };
        var content = DocumentStore.ToJson(new DocumentFile { Documents = { new DocumentDto { Name = "货品码", Templates = { new TemplateDto { WidthMm = 50, HeightMm = 50, Elements = { qr } } } } } });
        UserPreferencesTests.ActAsUser(s);
        await s.Server.Services.GetRequiredService<LabelDocumentAppService>().CreateAsync(new CreateLabelDocumentDto { Name = "货品码", ContentJson = content });
    }

    /// <summary>Waits for the raw printer's one job and reads the QR code in its ZPL graphic field.</summary>
    private static async Task<string?> PrintedQrAsync(DesktopSession s)
    {
        await s.Until(() => Directory.Exists(s.PrinterJobsDir) && Directory.GetFiles(s.PrinterJobsDir).Length > 0, "the printed job");
        var field = Regex.Match(File.ReadAllText(Assert.Single(Directory.GetFiles(s.PrinterJobsDir))), @"\^GFA,\d+,\d+,(\d+),([0-9A-F]+)\^FS");
        var stride = int.Parse(field.Groups[1].Value);
        var bits = Convert.FromHexString(field.Groups[2].Value);
        var (width, height) = (stride * 8, bits.Length / stride);
        var gray = new byte[width * height];
        for (var i = 0; i < gray.Length; i++)
            gray[i] = (bits[i / width * stride + i % width / 8] & (0x80 >> i % 8)) != 0 ? (byte)0 : (byte)255;
        return new ZXing.BarcodeReaderGeneric().Decode(new ZXing.RGBLuminanceSource(gray, width, height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
    }

    /// <summary>A text bound to 品名 and the preview of a three-record CSV imported there, a page per record.</summary>
    private static async Task<PreviewDialog> PreviewOfThreeRecordsAsync(DesktopSession s)
    {
        s.Vm.AddTextCommand.Execute(null);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        s.Vm.ElementContentEditorText = "{品名}";
        var preview = await OutputJobTests.OpenPreviewAsync(s);
        var csv = Encoding.UTF8.GetBytes("品名\n苹果\n香蕉\n橙子\n");
        PlatformFilePicker.PickOverride = _ => Task.FromResult<IReadOnlyList<PickedFile>>([new PickedFile("1", "货品.csv", csv.Length, Preloaded: csv)]);
        try
        {
            preview.FindControl<ComboBox>("PreviewDataSourceCombo")!.SelectedIndex = 2;
            await s.Until(() => Pages(preview).Count == 3, "a page per record");
        }
        finally
        {
            PlatformFilePicker.PickOverride = null;
        }
        return preview;
    }

    private static List<Image> Pages(PreviewDialog preview) =>
        preview.FindControl<StackPanel>("PreviewPagesPanel")!.GetVisualDescendants().OfType<Image>().ToList();

    private static byte[] Png(Image page)
    {
        using var stream = new MemoryStream();
        ((Bitmap)page.Source!).Save(stream);
        return stream.ToArray();
    }

    /// <summary>The bounds (mm) of the preview's blue cell outlines on a sheet <paramref name="paperWidthMm"/> wide.</summary>
    private static (double Left, double Top, double Right, double Bottom) OutlineMm(Image page, double paperWidthMm)
    {
        using var bitmap = SKBitmap.Decode(Png(page));
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y) is var c && c.Blue - c.Red > 40)
                    (left, top, right, bottom) = (Math.Min(left, x), Math.Min(top, y), Math.Max(right, x + 1), Math.Max(bottom, y + 1));
        var mm = paperWidthMm / bitmap.Width;
        return (left * mm, top * mm, right * mm, bottom * mm);
    }
}
