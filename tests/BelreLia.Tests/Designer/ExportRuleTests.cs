using BelreLia.Core.DataSource;
using BelreLia.Core.Export;
using BelreLia.Core.Persistence;
using BelreLia.Core.Printing;
using BelreLia.Models;

namespace BelreLia.Tests.Designer;

/// <summary>
/// The exporters draw what the canvas shows, and a reopened project keeps its data position.
/// </summary>
public class ExportRuleTests
{
    [Fact]
    public void Exports_pivot_rotations_like_the_canvas_draw_bare_frames_and_escape_zpl_field_data() => Ui.Run(() =>
    {
        // At 96 dpi one model unit is one pixel. A 100-unit line at 90° turns on its centre
        // (150,100), so it runs (150,50)–(150,150).
        var line = new LineElement { X = 100, Y = 100, Width = 100, Thickness = 4, Rotation = 90 };
        var framed = new TextElement { X = 20, Y = 180, Width = 60, Height = 20, Text = "F" };
        framed.Border.Type = ElementBorderType.Frame;
        framed.Border.LineColor = "#000000";
        framed.Border.Thickness = 4;
        framed.Border.MarginTop = framed.Border.MarginLeft = framed.Border.MarginBottom = framed.Border.MarginRight = 0;
        using (var png = PngExporter.Render([line, framed], 60, 60, 96))
        {
            var ink = RasterCommands.ToMonochrome(png);
            bool Ink(int x, int y) => (ink.Bits[y * ink.StrideBytes + x / 8] & (0x80 >> (x % 8))) != 0;
            Assert.True(Ink(150, 60) && Ink(150, 140));
            Assert.False(Ink(100, 150) || Ink(120, 100));
            // A frame with no fill still draws its line, just outside the element's box.
            Assert.True(Ink(18, 190));
        }
        // Text turns about its centre as on the canvas: at 90° the 60×40 framed text stands 40 wide
        // and 60 high around (50,200), its frame's left side down x 26-30 rather than x 16-20.
        framed.Width = 60;
        framed.Height = 40;
        framed.Rotation = 90;
        using (var png = PngExporter.Render([framed], 60, 60, 96))
        {
            var ink = RasterCommands.ToMonochrome(png);
            bool Ink(int x, int y) => (ink.Bits[y * ink.StrideBytes + x / 8] & (0x80 >> (x % 8))) != 0;
            Assert.True(Ink(28, 200) && !Ink(18, 190));
        }

        // PDF's y axis points up: the canvas's clockwise 90° is the matrix [0 -1 1 0]. A dash
        // pattern is in millimetres: 2 mm and 1.2 mm are 5.6693 pt and 3.4016 pt.
        var turned = new TextElement { X = 10, Y = 10, Width = 80, Height = 30, Text = "Up", Rotation = 90 };
        var dashed = new LineElement { X = 10, Y = 60, Width = 100, Thickness = 1, LineStyle = LineStyleKind.Dash };
        var pdf = System.Text.Encoding.ASCII.GetString(PdfVectorExporter.Render([turned, dashed], 50, 30)!);
        Assert.Contains("0 -1 1 0 ", pdf);
        Assert.Contains("[5.6693 3.4016] 0 d", pdf);
        // A table with no border draws no grid at all: PDF would stroke a zero width as a hairline.
        var bare = new TableElement { X = 10, Y = 10, Width = 100, Height = 40, Rows = 2, Columns = 2, BorderThickness = 0 };
        Assert.DoesNotContain(" w\n", System.Text.Encoding.ASCII.GetString(PdfVectorExporter.Render([bare], 50, 30)!));

        // ^ and ~ start ZPL commands: field data carries them, and the _ indicator, in ^FH's hex form.
        var zpl = ZplExporter.Export([new TextElement { X = 0, Y = 0, Width = 100, Height = 20, Text = "A^B~C_D" }], 50, 30);
        Assert.Contains("^FH^FDA_5EB_7EC_5FD^FS", zpl);
    });

    [Fact]
    public void A_reopened_project_keeps_the_record_its_data_source_was_on() => Ui.RunAsync(async () =>
    {
        await using var session = await DesktopSession.StartAsync();
        await session.SignInAsync();
        var vm = session.Vm;
        var rows = Enumerable.Range(1, 3).Select(i => new Dictionary<string, string> { ["批号"] = $"B0{i}" });
        var source = vm.DataSourceService.CreateFromRecords("批次", DataSourceType.CsvFile, ["批号"], rows);
        vm.ActiveTemplate!.DataSource = source;
        vm.DataSourceService.NavigateTo(source, 2);

        vm.ApplyDocumentFile(DocumentStore.LoadFromJson(DocumentStore.ToJson(vm.CaptureDocumentFile())));

        var reopened = vm.ActiveTemplate!.DataSource!;
        Assert.NotSame(source, reopened);
        Assert.Equal(2, reopened.CurrentRecordIndex);
        Assert.Equal("B03", Assert.Single(reopened.Fields).CurrentValue);
    });
}
