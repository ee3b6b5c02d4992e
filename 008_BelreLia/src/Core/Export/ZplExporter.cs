/*
 * Turns label elements into one ZPL label script, converting 96 dpi pixel coordinates to 8 dot/mm
 * printer dots. Export writes the header, then the optional RFID block, then one fragment per
 * element in ZIndex order, then the closing ^XZ. Each element type has its own private builder
 * returning a text fragment. Text, barcode and image builders first prepend ExportBorder's frame.
 * All field text passes through Escape so that the ^FH hex form can carry ZPL control characters.
 */
using System;
using System.Linq;
using System.Text;

namespace BelreLia.Core.Export;

public static class ZplExporter
{
    // Zebra printers are 8 dpmm. DotsPerPx converts a 96 dpi pixel value
    // to ZPL dot coordinates.
    private const int DotsPerMm = 8;
    /// <summary>
    /// 8 dots/mm × 25.4 mm/in ÷ 96 px/in = 2.11666…, so a 96 px inch becomes 203 dots.
    /// </summary>
    private const double DotsPerPx = 2.1166666666666667;
    /// <summary>
    /// Rounds to the nearest dot, so 10 px → 21.17 → 21. Dot1 additionally lifts sizes that round
    /// to 0 up to 1, keeping widths, heights and thicknesses legal.
    /// </summary>
    private static int Dot(double px) => (int)Math.Round(px * DotsPerPx);
    private static int Dot1(double px) => Math.Max(1, Dot(px));

    public static string Export(
        System.Collections.Generic.IEnumerable<BelreLia.Models.ElementBase> elements, double widthMm, double heightMm,
        BelreLia.Core.Printing.RfidPayload? rfid = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("^XA");
        // Label width and length are truncated, not rounded: 50.9 mm × 8 = 407.2 → ^PW407.
        sb.AppendLine($"^PW{(int)(widthMm * DotsPerMm)}");
        sb.AppendLine($"^LL{(int)(heightMm * DotsPerMm)}");
        // ^CI28 selects UTF-8 field encoding; it must precede the fields it applies to.
        sb.AppendLine("^CI28");

        // RFID commands go before any printable field so they belong to the same ^XA…^XZ format.
        if (rfid is not null)
            sb.AppendLine(Printing.RfidCommands.ForZpl(rfid));

        // Hidden or empty elements are dropped. OrderBy is stable, so equal ZIndex values keep
        // their input order and later fields print over earlier ones.
        foreach (var el in elements.Where(e => e.VisibleAndNotEmpty).OrderBy(e => e.ZIndex))
        {
            switch (el)
            {
                case BelreLia.Models.TextElement t: sb.Append(ExportText(t)); break;
                case BelreLia.Models.BarcodeElement b: sb.Append(ExportBarcode(b)); break;
                case BelreLia.Models.ShapeElement s: sb.Append(ExportShape(s)); break;
                case BelreLia.Models.LineElement l: sb.Append(ExportLine(l)); break;
                case BelreLia.Models.SerialElement s: sb.Append(ExportSerial(s)); break;
                case BelreLia.Models.ImageElement im: sb.Append(ExportImage(im)); break;
                case BelreLia.Models.TableElement tb: sb.Append(ExportTable(tb)); break;
                // Icon symbols, and any type not matched by a case, add nothing to the output.
                case BelreLia.Models.IconSymbolElement:
                    // Icons are not exported to ZPL.
                    break;
            }
        }

        sb.AppendLine("^XZ");
        return sb.ToString();
    }

    private static string ExportTable(BelreLia.Models.TableElement table)
    {
        var sb = new StringBuilder();
        var rows = Math.Max(1, table.Rows);
        var cols = Math.Max(1, table.Columns);
        var x = Dot(table.X);
        var y = Dot(table.Y);
        var w = Dot1(table.Width);
        var h = Dot1(table.Height);
        // Integer division: w = 100, cols = 3 gives colWidth 33. The lost dot at the right is
        // still inside the outer ^GB box drawn at full width.
        var colWidth = w / cols;
        var rowOffsets = table.ResolveRowOffsets();
        // The offsets are converted in place to dots and read as row boundaries, so row r spans
        // rowOffsets[r] to rowOffsets[r + 1].
        for (var i = 0; i < rowOffsets.Length; i++) rowOffsets[i] = Dot1(rowOffsets[i]);
        var border = Dot1(table.BorderThickness);

        sb.AppendLine($"^FO{x},{y}");
        sb.AppendLine($"^GB{w},{h},{border}^FS");
        // ZPL has no span primitive: interior lines only cross span boundaries.
        for (var col = 1; col < cols; col++)
            for (var row = 0; row < rows; row++)
                if (!ReferenceEquals(table.AnchorAt(row, col - 1), table.AnchorAt(row, col)))
                {
                    // A vertical segment is drawn for this row only when the cells left and right
                    // of the boundary have different anchors, so merged cells show no interior
                    // line. ^GB with width 0 and a thickness yields a vertical bar.
                    sb.AppendLine($"^FO{x + col * colWidth},{y + rowOffsets[row]}");
                    sb.AppendLine($"^GB0,{rowOffsets[row + 1] - rowOffsets[row]},{border}^FS");
                }

        for (var row = 1; row < rows; row++)
            for (var col = 0; col < cols; col++)
                if (!ReferenceEquals(table.AnchorAt(row - 1, col), table.AnchorAt(row, col)))
                {
                    // Same rule for horizontal boundaries: one colWidth-long segment per column,
                    // skipped where a vertical span joins the cells above and below.
                    sb.AppendLine($"^FO{x + col * colWidth},{y + rowOffsets[row]}");
                    sb.AppendLine($"^GB{colWidth},0,{border}^FS");
                }

        // Covered cells are the hidden parts of a span; only anchor cells with text get a field,
        // sized to their full span.
        foreach (var cell in table.Cells.Where(c => !c.IsCovered && !string.IsNullOrEmpty(c.RenderText)))
        {
            var (row, col) = table.PositionOf(cell);
            var cw = cell.ColumnSpan * colWidth;
            var ch = rowOffsets[row + cell.RowSpan] - rowOffsets[row];
            var cx = x + col * colWidth;
            var cy = y + rowOffsets[row];
            var size = Dot1(cell.ResolvedFontSize);
            // Example for centre alignment: cy = 100, ch = 60, size = 20 gives 100 + 40 / 2 = 120.
            // Top and bottom keep a 2-dot inset.
            var textY = cell.ResolvedTextVerticalAlignment switch
            {
                Avalonia.Layout.VerticalAlignment.Top => cy + 2,
                Avalonia.Layout.VerticalAlignment.Bottom => cy + ch - size - 2,
                _ => cy + (ch - size) / 2,
            };
            var alignment = cell.ResolvedTextAlignment switch
            {
                Avalonia.Media.TextAlignment.Left => "L",
                Avalonia.Media.TextAlignment.Right => "R",
                _ => "C",
            };
            sb.AppendLine($"^FO{cx},{textY}");
            sb.AppendLine($"^A0N,{size},{size}");
            // ^FB sets a single-line block cw dots wide, so the L/C/R justification works across
            // the whole spanned cell.
            sb.AppendLine($"^FB{cw},1,0,{alignment},0");
            sb.AppendLine($"^FH^FD{Escape(cell.RenderText)}^FS");
        }

        return sb.ToString();
    }


    private static string ExportText(BelreLia.Models.TextElement t)
    {
        var sb = new StringBuilder();
        var x = Dot(t.X);
        var y = Dot(t.Y);
        var fontSize = Dot1(t.FontSize);
        sb.Append(ExportBorder(t.Border, t));
        sb.AppendLine($"^FO{x},{y}");
        sb.AppendLine($"^A0N,{fontSize},{fontSize}");
        // DisplayText is used when set, and the raw Text when it is null.
        sb.AppendLine($"^FH^FD{Escape(t.DisplayText ?? t.Text)}^FS");
        return sb.ToString();
    }

    private static string ExportBarcode(BelreLia.Models.BarcodeElement b)
    {
        var sb = new StringBuilder();
        var x = Dot(b.X);
        var y = Dot(b.Y);
        var height = Dot1(b.Height);
        var data = b.DisplayValue;
        // Y in the "interpretation line above the code" parameter puts the text on top, as on the canvas.
        var above = b.ShowText && b.TextAtTop ? "Y" : "N";
        sb.Append(ExportBorder(b.Border, b));
        sb.AppendLine($"^FO{x},{y}");

        switch (b.Symbology)
        {
            case "Code128":
                sb.AppendLine($"^BCN,{height},{(b.ShowText ? "Y" : "N")},{above},N");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "Code39":
                sb.AppendLine($"^B3N,N,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "Code93":
                sb.AppendLine($"^BAN,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "Codabar":
                sb.AppendLine($"^BKN,N,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "ITF":
                sb.AppendLine($"^B2N,{height},{(b.ShowText ? "Y" : "N")},{above},N");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "EAN13":
                sb.AppendLine($"^BEN,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "EAN8":
                sb.AppendLine($"^B8N,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "UPCA":
                sb.AppendLine($"^BUN,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "UPCE":
                sb.AppendLine($"^B9N,{height},{(b.ShowText ? "Y" : "N")},{above}");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "PDF417":
                // PDF417 ignores the element height and uses a fixed row height of 2 with default
                // columns and rows.
                sb.AppendLine("^B7N,0,2,,N");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
            case "QRCode":
                {
                    // Module magnification derives from the height: 200 dots → 4, 120 → 2, and
                    // anything under 100 → 1.
                    int mag = Math.Max(1, height / 50);
                    sb.AppendLine($"^BQN,2,{mag}");
                    // The QR field data begins with the two-character error-correction and
                    // input-mode prefix before the comma.
                    sb.AppendLine($"^FH^FDLA,{Escape(data)}^FS");
                }
                break;
            case "DataMatrix":
                {
                    int size = Math.Max(1, height / 50);
                    // Module size uses the same height/50 rule as QR; 200 selects ECC 200 quality.
                    sb.AppendLine($"^BXN,{size},200");
                    sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                }
                break;
            // Any unrecognised symbology name falls back to Code128.
            default:
                sb.AppendLine($"^BCN,{height},{(b.ShowText ? "Y" : "N")},{above},N");
                sb.AppendLine($"^FH^FD{Escape(data)}^FS");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// The picture itself is not exported to ZPL; only the element's border is.
    /// </summary>
    private static string ExportImage(BelreLia.Models.ImageElement im)
    {
        var sb = new StringBuilder();
        sb.Append(ExportBorder(im.Border, im));
        return sb.ToString();
    }

    /// <summary>
    /// Frames an element with ^GB (box, whose optional trailing value rounds the corners)
    /// or ^GE (ellipse). Thickness and corner use the mm→dot conversion, clamped to
    /// legal ranges (^GB's corner rounding is 0–8).
    /// </summary>
    private static string ExportBorder(BelreLia.Models.ElementBorder border, BelreLia.Models.ElementBase el)
    {
        if (border.Type == BelreLia.Models.ElementBorderType.None) return string.Empty;
        // Zero-thickness or brushless borders produce nothing, exactly as a None border does.
        if (border.ThicknessMaxPx <= 0 || border.LineBrush is null) return string.Empty;

        var margin = border.MarginPx;
        var x = Dot(el.X - margin.Left);
        var y = Dot(el.Y - margin.Top);
        var w = Dot1(el.Width + margin.Left + margin.Right);
        var h = Dot1(el.Height + margin.Top + margin.Bottom);
        // Position and size come from pixels plus the margin. Thickness and corner radius,
        // however, come from millimetres × 8.
        if (w <= 1 || h <= 1) return string.Empty;
        // Example: 0.5 mm → 4 dots. Anything rounding below 1 becomes 1.
        var thickness = Math.Max(1, (int)Math.Round(border.ThicknessMm * DotsPerMm));
        // Inflate the border by its own thickness so it stays outside the element.
        x -= thickness;
        y -= thickness;
        // The box grows by one thickness on each side, so a 4-dot border on a 100-dot-wide element
        // yields a 108-dot box starting 4 dots further left.
        w += 2 * thickness;
        h += 2 * thickness;
        if (w <= 1 || h <= 1) return string.Empty;
        // 1.5 mm → 12 dots clamps to 8, the largest ^GB rounding value. The ellipse path ignores
        // it.
        var corner = Math.Clamp((int)Math.Round(border.CornerMaxMm * DotsPerMm), 0, 8);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"^FO{x},{y}");
        sb.AppendLine(border.Type == BelreLia.Models.ElementBorderType.Ellipse
            ? $"^GE{w},{h},{thickness},B^FS"
            : $"^GB{w},{h},{thickness},B,{corner}^FS");
        return sb.ToString();
    }

    private static string ExportShape(BelreLia.Models.ShapeElement s)
    {
        var sb = new StringBuilder();
        var x = Dot(s.X);
        var y = Dot(s.Y);
        var w = Dot1(s.Width);
        var h = Dot1(s.Height);
        // Only the outline is drawn; ^GB uses its default colour and the shape's fill is not
        // exported.
        var t = Dot1(s.BorderThickness);
        sb.AppendLine($"^FO{x},{y}");
        sb.AppendLine($"^GB{w},{h},{t}^FS");
        return sb.ToString();
    }

    private static string ExportLine(BelreLia.Models.LineElement l)
    {
        var sb = new StringBuilder();
        // ZPL's ^GB is an axis-aligned rectangle, so a slanted line is approximated
        // by a vertical or horizontal bar along its dominant direction.
        int t = Dot1(l.Thickness);
        var start = l.StartPoint;
        var end = l.PaperEndPoint;
        var angle = l.AngleInRadians;
        int ex, ey, ew, eh;
        // |sin| > |cos| means steeper than 45°. An exact 45° line takes the horizontal branch.
        if (Math.Abs(Math.Sin(angle)) > Math.Abs(Math.Cos(angle)))
        {
            // more vertical: a ^GB wide enough to paint the stroke at x-center
            ex = Dot((start.X + end.X) / 2) - t/2;
            ey = Dot(Math.Min(start.Y, end.Y));
            ew = t;
            // The bar is at least t long, so a near-zero-length line still prints as a t×t square.
            eh = Math.Max(t, Dot(Math.Abs(end.Y - start.Y)));
        }
        else
        {
            ex = Dot(Math.Min(start.X, end.X));
            ey = Dot((start.Y + end.Y) / 2) - t/2;
            ew = Math.Max(t, Dot(Math.Abs(end.X - start.X)));
            eh = t;
        }
        sb.AppendLine($"^FO{ex},{ey}");
        sb.AppendLine($"^GB{ew},{eh},{t}^FS");
        return sb.ToString();
    }

    private static string ExportSerial(BelreLia.Models.SerialElement s)
    {
        var sb = new StringBuilder();
        var x = Dot(s.X);
        var y = Dot(s.Y);
        var fontSize = Dot1(s.FontSize);
        sb.AppendLine($"^FO{x},{y}");
        sb.AppendLine($"^A0N,{fontSize},{fontSize}");
        // PreviewValue is printed, so the field holds the value as previewed rather than a
        // printer-side counter.
        sb.AppendLine($"^FH^FD{Escape(s.PreviewValue)}^FS");
        return sb.ToString();
    }

    /// <summary>
    /// ^ and ~ start ZPL commands, so inside field data they go in ^FH's hex form (_5E, _7E), and
    /// the hex indicator _ itself as _5F; null becomes empty.
    /// </summary>
    private static string Escape(string value) => (value ?? "").Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");
}
