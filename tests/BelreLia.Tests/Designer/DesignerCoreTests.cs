using System.Collections.ObjectModel;
using BelreLia.Commands;
using BelreLia.Core.Compliance;
using BelreLia.Core.Export;
using BelreLia.Core.Persistence;
using BelreLia.Core.Rfid;
using BelreLia.Core.Scripting;
using BelreLia.Core.Serialization;
using BelreLia.Models;

namespace BelreLia.Tests.Designer;

/// <summary>
/// The rules the designer's jobs rest on, through the app's own core classes.
/// </summary>
public class DesignerCoreTests
{
    private static (TextElement Text, BarcodeElement Barcode) SmallLabel()
    {
        var text = new TextElement { Name = "品名", X = 10, Y = 10, Width = 150, Height = 30, Text = "Hello 标签" };
        var barcode = new BarcodeElement { Name = "条码", X = 10, Y = 60, Width = 200, Height = 80, Value = "ABC123", DisplayValue = "ABC123" };
        return (text, barcode);
    }

    [Fact]
    public void Undo_and_redo_take_an_element_move_back_and_forth()
    {
        var (text, _) = SmallLabel();
        var elements = new ObservableCollection<ElementBase>();
        var stack = new UndoRedoStack();
        var changes = 0;
        stack.StateChanged += (_, _) => changes++;

        stack.Execute(new AddElementCommand(elements, text));
        stack.Execute(new MoveElementCommand(text, 10, 10, 40, 25));
        Assert.Equal((40d, 25d), (text.X, text.Y));
        Assert.Equal(2, stack.Depth);

        stack.Undo();
        Assert.Equal((10d, 10d), (text.X, text.Y));
        stack.Undo();
        Assert.Empty(elements);
        Assert.False(stack.CanUndo);

        stack.Redo();
        stack.Redo();
        Assert.Same(text, Assert.Single(elements));
        Assert.Equal(40, text.X);
        Assert.False(stack.CanRedo);

        // A new edit after an undo drops the redo side.
        stack.Undo();
        stack.Execute(new RenameElementCommand(text, "品名", "名称"));
        Assert.False(stack.CanRedo);
        Assert.Equal(8, changes);
    }

    [Fact]
    public void A_document_survives_its_json_round_trip()
    {
        var (text, barcode) = SmallLabel();
        text.Rotation = 90;
        barcode.Symbology = "QRCode";
        var file = new DocumentFile
        {
            Documents =
            {
                new DocumentDto
                {
                    Name = "样例",
                    Templates = { new TemplateDto { Name = "卡片 1", WidthMm = 50, HeightMm = 30, Elements = { DocumentStore.ToDto(text), DocumentStore.ToDto(barcode) } } },
                },
            },
        };

        var loaded = DocumentStore.LoadFromJson(DocumentStore.ToJson(file));

        var template = Assert.Single(Assert.Single(loaded.Documents).Templates);
        Assert.Equal((50d, 30d), (template.WidthMm, template.HeightMm));
        var elements = template.Elements.Select(DocumentStore.FromDto).ToList();
        var loadedText = Assert.IsType<TextElement>(elements[0]);
        Assert.Equal(("Hello 标签", 10d, 90d), (loadedText.Text, loadedText.X, loadedText.Rotation));
        var loadedBarcode = Assert.IsType<BarcodeElement>(elements[1]);
        Assert.Equal(("QRCode", "ABC123"), (loadedBarcode.Symbology, loadedBarcode.Value));
    }

    [Fact]
    public void Every_exporter_writes_a_label_with_a_text_and_a_barcode() => Ui.Run(() =>
    {
        var (text, barcode) = SmallLabel();
        ElementBase[] label = [text, barcode];

        using (var png = PngExporter.Render(label, 50, 30, 203))
        {
            Assert.Equal(399, png.PixelSize.Width);
        }

        Assert.Contains("Hello 标签", SvgExporter.Render(label, 50, 30));

        using var pdf = new MemoryStream();
        PdfExporter.Write(label, 50, 30, pdf, 150);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf.ToArray(), 0, 4));

        var vector = PdfVectorExporter.Render(label, 50, 30);
        Assert.NotNull(vector);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(vector!, 0, 4));

        var zpl = ZplExporter.Export(label, 50, 30);
        Assert.StartsWith("^XA", zpl);
        Assert.Contains("^FDHello 标签^FS", zpl);
        Assert.Contains("^BCN", zpl);
        Assert.Contains("^FDABC123^FS", zpl);
    });

    [Fact]
    public void Serial_numbers_format_count_in_any_radix_and_only_commit_on_advance()
    {
        var state = Path.Combine(Path.GetTempPath(), $"serial-{Guid.NewGuid():N}.json");
        try
        {
            var serials = new SerialService(state);
            var config = new SerialConfig { Key = "box", Start = "8", Prefix = "SN-", MinWidth = 4 };

            Assert.Equal("SN-0008", serials.Peek(config));
            Assert.Equal("SN-0008", serials.Peek(config));
            Assert.Equal(["SN-0008", "SN-0009"], serials.NextBatch(config, 2));
            Assert.Equal("SN-0010", serials.Next(config));

            // The next service reads the committed index back from the state file.
            var again = new SerialService(state);
            Assert.Equal(3, again.GetIndex("box"));
            again.ResetFromValue(config, "SN-0020");
            Assert.Equal("SN-0020", again.Peek(config));

            var hex = new SerialConfig { Key = "hex", Start = "F", Prefix = "", MinWidth = 2, Radix = 16 };
            Assert.Equal(["0F", "10"], again.PeekBatch(hex, 2));
            Assert.Equal("0F", SerialFormatter.Format(0, hex));
        }
        finally
        {
            File.Delete(state);
        }
    }

    [Fact]
    public void The_expression_evaluator_computes_a_script_with_a_field()
    {
        var fields = new Dictionary<string, string> { ["序号"] = "7", ["批号"] = "B01" };

        Assert.True(ExpressionEvaluator.TryEvaluate("{批号} + \"-\" + padleft({序号} * 2, 3)", n => fields[n], out var result));
        Assert.Equal("B01-014", result);
        Assert.True(ExpressionEvaluator.TryEvaluate("today(\"yyyyMMdd\")", _ => "", out var day, new DateTime(2026, 12, 15)));
        Assert.Equal("20261215", day);
        Assert.True(ExpressionEvaluator.TryEvaluate("dateadd(\"2026-12-15 23:00:00\", 2, \"h\", \"yyyy-MM-dd HH:mm\")", _ => "", out var shifted));
        Assert.Equal("2026-12-16 01:00", shifted);
        Assert.False(ExpressionEvaluator.TryEvaluate("1 2", _ => "", out var bad));
        Assert.Equal("1 2", bad);
    }

    [Fact]
    public void Gs1_element_strings_and_ghs_codes_are_read_from_text()
    {
        var parsed = Gs1ElementString.Parse("(01)09506000134352(17)201231(10)AB12");
        Assert.Equal([("01", "09506000134352"), ("17", "201231"), ("10", "AB12")], parsed.Data);
        Assert.False(parsed.Ambiguous);

        var bare = Gs1ElementString.Parse("0109506000134352" + "10AB12|21X9");
        Assert.Equal([("01", "09506000134352"), ("10", "AB12"), ("21", "X9")], bare.Data);
        Assert.True(Gs1ElementString.Parse("99abc").Ambiguous);
        Assert.Equal([("10", "AB12"), ("21", "X9")], Gs1ElementString.Parse("(10)AB12(21)X9|").Data);

        Assert.Equal(["H225", "H319"], GhsCodeExtractor.ExtractH("h225 高度易燃; H319, H225"));
        Assert.Equal(["P210", "P305+P351+P338"], GhsCodeExtractor.ExtractP("P210 / P305 + P351 + P338"));
        Assert.Equal(GhsStatementKind.Health, GhsStatements.KindOf("H319"));
        Assert.Equal(GhsStatementKind.Respond, GhsStatements.KindOf("P305+P351+P338"));
        Assert.Equal("Danger", GhsCodeExtractor.InferSignalWord(["H318"]));
    }

    [Fact]
    public void Sgtin96_encodes_and_the_tid_scan_parser_pairs_epc_with_tid()
    {
        Assert.Equal("3034257BF7194E4000001A85", Sgtin96.Encode("0614141", "812345", 6789));
        Assert.Throws<ArgumentException>(() => Sgtin96.Encode("12345", "1", 1));

        var rows = TidScanParser.Parse("""
            # EPC,TID
            3034257BF7194E4000001A85,E2801160200074CF085109E2
            E2801160200074CF085109E3;3034257BF7194E4000001A86
            single
            """);

        Assert.Equal(2, rows.Count);
        Assert.Equal(new RfidTidScan("3034257BF7194E4000001A85", "E2801160200074CF085109E2"), rows[0]);
        Assert.Equal(new RfidTidScan("3034257BF7194E4000001A86", "E2801160200074CF085109E3"), rows[1]);
    }
}
