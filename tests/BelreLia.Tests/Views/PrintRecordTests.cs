using System.Text;
using Avalonia.Controls;
using BelreLia.Core.Integration;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.Tests.Designer;
using Membership;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Tests.Views;

/// <summary>
/// The print records a print from the preview writes, against the stand-in server in process and
/// its raw printer (the network printer profile of the preferences).
/// </summary>
public class PrintRecordTests
{
    [Fact]
    public void A_print_from_the_preview_reaches_the_printer_at_the_free_level_and_records_each_page_at_level_2() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await UserPreferencesTests.SavePreferencesAsync(s);
        await s.SignInAsync();
        s.Vm.AddTextCommand.Execute(null);
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        s.Vm.ElementContentEditorText = "{品名}";
        var preview = await OutputJobTests.OpenPreviewAsync(s);
        var csv = Encoding.UTF8.GetBytes("品名\n苹果\n香蕉\n橙子\n");
        PlatformFilePicker.PickOverride = _ => Task.FromResult<IReadOnlyList<PickedFile>>([new PickedFile("1", "货品.csv", csv.Length, Preloaded: csv)]);
        try
        {
            preview.FindControl<ComboBox>("PreviewDataSourceCombo")!.SelectedIndex = 2;
            await s.Until(() => preview.FindControl<TextBlock>("RecordText")!.Text == "1 / 3", "a page per record");
        }
        finally
        {
            PlatformFilePicker.PickOverride = null;
        }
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
}
