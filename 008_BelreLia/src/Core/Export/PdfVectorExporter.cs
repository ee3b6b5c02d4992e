/*
 * Builds a single-page PDF from label elements entirely in memory. RenderCore filters the visible
 * elements, sorts them by ZIndex and hands each one to an Append helper that writes PDF operators
 * into a Canvas. Canvas holds the content stream text and a list of encoded images, and converts
 * model pixels measured from the top-left into PDF points measured from the bottom-left. ToPdf
 * then assembles catalog, pages, page, content and image objects through PdfFileWriter. Text
 * becomes glyph outlines from cached SkiaSharp typefaces, icons are cropped from one 300 dpi
 * raster page, and every colour is flattened onto white.
 */
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BelreLia.Models;
using SkiaSharp;
using ZXing.Rendering;

namespace BelreLia.Core.Export;

/// <summary>
/// Vector PDF reproducing a label's elements: text becomes glyph outlines extracted through SkiaSharp,
/// barcodes become merged-module rectangles, and shapes, lines and tables become path operators, so the file
/// zooms without rasterised edges. Icon elements are drawn from a raster page, cropped and placed at their
/// position. Any failure yields <c>null</c> so the caller can fall back to a raster export.
/// </summary>
public static class PdfVectorExporter
{
    private const double ModelDpi = 96.0;       // element geometry is expressed at this pixel density (mm→px conversion)
    private const double PxToPt = 72.0 / ModelDpi; // 0.75 pt per model px
    private const double MmToPt = 72.0 / 25.4;  // 2.834645669 pt per mm
    /// <summary>
    /// Resolution of the raster page used for icon elements; AppendRasterFallback derives its crop
    /// scale from this same constant, 300 / 96 = 3.125 bitmap pixels per model px.
    /// </summary>
    private const int FallbackDpi = 300;
    /// <summary>
    /// Font list for the human-readable value line of a barcode; Typefaces skips the generic
    /// monospace entry and resolves the first concrete name.
    /// </summary>
    private const string MonospaceFamily = "Consolas, Courier New, monospace";

    /// <summary>
    /// Render the elements as PDF bytes. Returns <c>null</c> on any failure (caller falls back to raster).
    /// </summary>
    public static byte[]? Render(IEnumerable<ElementBase> elements, double widthMm, double heightMm)
    {
        // Any exception from layout, font lookup, raster rendering or PDF assembly is swallowed
        // and turned into null.
        try
        {
            return RenderCore(elements, widthMm, heightMm);
        }
#pragma warning disable CS0168 // never expose an internal failure to the caller — fall back instead
        catch (Exception)
        {
            return null;
        }
#pragma warning restore CS0168
    }

    /// <summary>Render and write the file; returns <c>false</c> when rendering failed.</summary>
    public static bool Export(IEnumerable<ElementBase> elements, double widthMm, double heightMm, string filePath)
    {
        var bytes = Render(elements, widthMm, heightMm);
        if (bytes == null)
            return false;
        // Only rendering failures are reported as false; exceptions thrown while writing the file
        // propagate to the caller.
        File.WriteAllBytes(filePath, bytes);
        return true;
    }

    private static byte[]? RenderCore(IEnumerable<ElementBase> elements, double widthMm, double heightMm)
    {
        // OrderBy is a stable sort, so elements with equal ZIndex keep their input order, and each
        // later element is painted over the earlier ones.
        var ordered = elements.Where(e => e.VisibleAndNotEmpty).OrderBy(e => e.ZIndex).ToList();
        // Page size in points, e.g. a 100 × 50 mm label becomes about 283.46 × 141.73 pt.
        double widthPt = widthMm * MmToPt, heightPt = heightMm * MmToPt;
        // The canvas needs the page height to flip every y coordinate; the white fill gives the
        // page an opaque background beneath all elements.
        var canvas = new Canvas(heightPt);
        canvas.FillWhite(widthPt, heightPt);
        RenderTargetBitmap? page = null; // raster fallback page, created only when an icon element needs it
        // The raster page is rendered once and shared by all icon elements, and only when at least
        // one icon is present.
        if (ordered.Any(e => e is IconSymbolElement))
            page = PngExporter.Render(ordered, widthMm, heightMm, FallbackDpi);
        try
        {
            foreach (var el in ordered)
            {
                // Each element sits inside its own q/Q pair, so the rotation matrix and the
                // colour, width and dash state it sets end at Restore.
                canvas.Save();
                // Line elements never receive this matrix and are placed by their own start and
                // end points; rotations of 0.01° or less count as none.
                if (Math.Abs(el.Rotation) > 0.01 && el is not LineElement)
                {
                    // cx goes straight to points, while cy passes through canvas.Y so it is
                    // measured from the page bottom.
                    double cx = (el.X + el.Width / 2.0) * PxToPt;
                    double cy = canvas.Y(el.Y + el.Height / 2.0);
                    // PDF's y axis points up, so the canvas's clockwise angle is negated here.
                    double rad = -el.Rotation * Math.PI / 180.0;
                    double cos = Math.Cos(rad), sin = Math.Sin(rad);
                    // Rotates about the element centre (cx, cy) in page points. The translation
                    // terms keep that centre fixed. At 90°, cos = 0 and sin = −1, so e = cx − cy
                    // and f = cy + cx, which maps (cx, cy) back onto itself.
                    canvas.AppendRaw(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} cm",
                        N(cos), N(sin), N(-sin), N(cos), N(cx - cos * cx + sin * cy), N(cy - sin * cx - cos * cy)));
                }
                // An element type with no case here produces only its empty q/Q pair.
                switch (el)
                {
                    case TextElement te:
                        // DisplayText is preferred; Text is used only when DisplayText is null.
                        AppendText(canvas, te, te.DisplayText ?? te.Text, te.FontSize);
                        break;
                    case SerialElement se:
                        AppendText(canvas, se, se.PreviewValue, se.FontSize);
                        break;
                    case BarcodeElement be:
                        AppendBarcode(canvas, be);
                        break;
                    case ShapeElement sh:
                        AppendShape(canvas, sh);
                        break;
                    case LineElement ln:
                        AppendLine(canvas, ln);
                        break;
                    case ImageElement img:
                        AppendImage(canvas, img);
                        break;
                    case TableElement tb:
                        AppendTable(canvas, tb);
                        break;
                    case IconSymbolElement ic:
                        AppendRasterFallback(canvas, ic, page);
                        break;
                }
                canvas.Restore();
            }
            return canvas.ToPdf(widthPt, heightPt);
        }
        finally { page?.Dispose(); }
    }

    /// <summary>
    /// Border: fill covering the element plus its margin, then one rect (or ellipse) stroke per compound line.
    /// Sharp corners only.
    /// </summary>
    private static void AppendBorder(Canvas canvas, ElementBorder border, double x, double y, double width, double height)
    {
        // Non-solid brushes parse to null, so a gradient fill is skipped and a gradient line
        // leaves no stroke.
        var fillColor = ParseBrush(border.FillBrush);
        var stroke = ParseBrush(border.LineBrush);
        void DrawBorderShape(double px, double py, double pw, double ph, double strokeWidth)
        {
            if (border.Type == ElementBorderType.Ellipse)
                canvas.Ellipse(px, py, pw, ph, null, stroke, strokeWidth);
            else
                canvas.Rect(px, py, pw, ph, null, stroke, strokeWidth);
        }

        // Nothing is painted when there is neither a frame type nor a fill; a fill without a frame
        // is still drawn.
        if (border.Type == ElementBorderType.None && fillColor == null)
            return;
        // The margin grows the box outward from the element bounds; if margins leave no positive
        // width or height, nothing is drawn.
        var margin = border.MarginPx;
        double fx = x - margin.Left, fy = y - margin.Top;
        double fw = width + margin.Left + margin.Right, fh = height + margin.Top + margin.Bottom;
        if (fw <= 0 || fh <= 0)
            return;
        // The fill goes first so the strokes lie on top of it.
        if (fillColor != null)
        {
            if (border.Type == ElementBorderType.Ellipse)
                canvas.Ellipse(fx, fy, fw, fh, fillColor, null, 0);
            else
                canvas.Rect(fx, fy, fw, fh, fillColor, null, 0);
        }
        if (border.Type == ElementBorderType.None || border.ThicknessMaxPx <= 0 || stroke == null)
            return;
        // Unequal side thicknesses are drawn as one stroke at the largest thickness.
        if (!border.ThicknessIsUniform)
        {
            DrawBorderShape(fx, fy, fw, fh, border.ThicknessMaxPx);
            return;
        }
        // Compound widths and gaps are relative units scaled by the top thickness, and each stroke
        // is centred offset + width / 2 outside the box, so strokes stack outward. Example: widths
        // {1, 1}, gaps {0.5}, thickness 2: the first stroke is 2 wide centred 1 px out, offset
        // becomes 2 + 1 = 3, and the second stroke is centred 4 px out.
        double scale = border.ThicknessTop;
        double offset = 0.0;
        for (int i = 0; i < border.CompoundWidths.Length; i++)
        {
            double stroke_width = border.CompoundWidths[i] * scale;
            double inset = offset + stroke_width / 2.0;
            DrawBorderShape(fx - inset, fy - inset, fw + inset * 2.0, fh + inset * 2.0, stroke_width);
            // A width with no following gap is the last line, so the offset is not advanced after
            // it.
            if (i < border.CompoundGaps.Length)
                offset += stroke_width + border.CompoundGaps[i] * scale;
        }
    }

    /// <summary>Fit the text to the box using <see cref="SvgExporter"/> helpers (so PDF and SVG match).</summary>
    private static void AppendText(Canvas canvas, ElementBase el, string? text, double fontSizePx)
    {
        // The border is painted even when the text is empty.
        AppendBorder(canvas, el.Border, el.X, el.Y, el.Width, el.Height);
        if (string.IsNullOrEmpty(text))
            return;
        // An unparsable or transparent text colour falls back to black.
        var color = ParseColor(SvgExporter.ColorOf(el, "#000000")) ?? (0, 0, 0);
        AppendTextIn(canvas, text, el.X, el.Y, el.Width, el.Height, fontSizePx,
            SvgExporter.AlignmentOf(el), SvgExporter.VerticalOf(el), SvgExporter.LineHeightOf(el), color,
            SvgExporter.FamilyOf(el), SvgExporter.IsBold(el), SvgExporter.IsItalic(el));
    }

    /// <summary>
    /// Lay out and fill text inside a fixed box. Lines are measured with a SkiaSharp font; horizontal alignment
    /// is applied per line, vertical alignment to the whole block.
    /// </summary>
    private static void AppendTextIn(Canvas canvas, string text, double boxX, double boxY, double boxW, double boxH,
        double fontSize, int align, int valign, double lineHeight, (double R, double G, double B) color,
        string? family, bool bold, bool italic)
    {
        // CRLF is normalised before splitting; a lone CR stays inside its line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Example: font size 10 with line height 1.5 and three lines gives a step of 15 and a
        // block height of 10 + 2 × 15 = 40; centred in a 60 px box, the first line top is boxY +
        // 10. A non-positive line height uses 1.2.
        double lineStep = fontSize * (lineHeight <= 0 ? 1.2 : lineHeight);
        double blockH = fontSize + (lines.Length - 1) * lineStep;
        // valign 0 is top, 2 is bottom and any other value centres; a block taller than the box
        // starts above the box and is not clipped.
        double firstTop = valign == 0 ? boxY : (valign == 2 ? boxY + boxH - blockH : boxY + (boxH - blockH) / 2.0);

        // A null typeface means resolution threw; the text is skipped.
        var typeface = Typefaces.Resolve(family, bold, italic);
        if (typeface == null)
            return;
        // A face that lacks some of the characters (e.g. "宋体" on Linux has no CJK glyphs) gives
        // way, as on the raster path, to a face that has the first missing one.
        if (text.EnumerateRunes().FirstOrDefault(r => !Rune.IsControl(r) && !typeface.ContainsGlyph(r.Value)) is { Value: > 0 } missing)
            typeface = SKFontManager.Default.MatchCharacter(typeface.FamilyName, typeface.FontStyle, null, missing.Value) ?? typeface;
        // When no character is missing, FirstOrDefault yields a Rune of value 0, which the pattern
        // rejects, so the face is kept. The font is sized in model pixels, so its widths and
        // outlines are in pixels and DrawTextRun converts them to points.
        var fontMetrics = new SKFont(typeface, (float)fontSize);
        try
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Empty lines draw nothing but still advance i, so blank lines keep their vertical
                // space.
                if (string.IsNullOrEmpty(line))
                    continue;
                // Widths come from the same font that produces the outlines, so alignment matches
                // the drawn glyphs.
                float lineWidth = fontMetrics.MeasureText(line);
                double lineX = align switch
                {
                    1 => boxX + (boxW - lineWidth) / 2.0, // Center
                    0 => boxX,                           // Left
                    6 => boxX,                           // Justify (treated as left)
                    _ => boxX + boxW - lineWidth,        // Right
                };
                // Baseline sits 0.82 × font size below the line top.
                var baselinePx = firstTop + i * lineStep + fontSize * 0.82;
                canvas.DrawTextRun(line, lineX, baselinePx, fontMetrics, color);
            }
        }
        finally { fontMetrics.Dispose(); }
    }

    /// <summary>
    /// Merged-module barcode: the symbol matrix is one pixel per module, so each horizontal run of set pixels
    /// becomes one filled rectangle at module scale — far fewer ops than one rect per module.
    /// </summary>
    private static void AppendBarcode(Canvas canvas, BarcodeElement b)
    {
        // The border paints the element's surface/frame; the modules are drawn on top of it.
        AppendBorder(canvas, b.Border, b.X, b.Y, b.Width, b.Height);
        // When no symbol matrix can be built, only the border remains.
        var pixelData = BarcodeElement.CreatePixelData(b.DisplayValue, b.Symbology,
            b.ShowText, b.QrErrorCorrection, b.IsGs1);
        if (pixelData == null)
            return;

        // Only the inked column range is mapped onto the element width, so blank columns at the
        // matrix edges are dropped and the bars span the full element width.
        var (leftPx, spanPx) = SvgExporter.FindInkRange(pixelData);
        if (spanPx <= 0)
            return;
        // The text band is 18% of the element height and also serves as the font size of the value
        // line.
        double textReserve = b.Height * 0.18;
        double topTextOffset = b.ShowText && b.TextAtTop ? textReserve : 0.0;
        // With text shown, bars get 80% of the height and start below any top text band. At
        // height 100 they run 18–98 with text on top and 0–80 with text below.
        double barScale = b.ShowText ? 0.8 : 1.0;
        double barH = b.Height * barScale;
        // Example: an inked span of 95 modules in a 190 px wide element gives modules 2 px wide.
        double moduleW = b.Width / spanPx, moduleH = barH / pixelData.Height;
        var ink = ParseBrush(b.BarColorBrush) ?? (0, 0, 0);

        // Each band spans rows YStart to YEnd inclusive, so its height is that row count times the
        // module height.
        foreach (var band in SvgExporter.MergeBands(SvgExporter.BuildRowRuns(pixelData, leftPx, spanPx)))
        {
            double y = b.Y + topTextOffset + band.YStart * moduleH;
            double h = (band.YEnd - band.YStart + 1) * moduleH;
            foreach (var (startX, endX) in band.Runs)
            {
                // Run ends are inclusive, so a run from 3 to 5 is three modules wide, and x is
                // measured from the first inked column.
                double x = b.X + (startX - leftPx) * moduleW;
                double w = (endX - startX + 1) * moduleW;
                canvas.FillRect(x, y, w, h, ink);
            }
        }
        if (b.ShowText && !string.IsNullOrEmpty(b.DisplayValue))
        {
            // A font that fails to resolve skips only the value text; the bars are already
            // written.
            var typeface = Typefaces.Resolve(MonospaceFamily, false, false);
            if (typeface == null)
                return;
            using var font = new SKFont(typeface, (float)textReserve);
            float textW = font.MeasureText(b.DisplayValue);
            // The baseline sits 95% down the text band: at height 100 that is Y + 17.1 for text on
            // top and Y + 80 + 17.1 = Y + 97.1 for text below the bars.
            double baselineY = b.TextAtTop ? b.Y + textReserve * 0.95 : b.Y + topTextOffset + barH + textReserve * 0.95;
            canvas.DrawTextRun(b.DisplayValue, b.X + b.Width / 2.0 - textW / 2.0f, baselineY, font, ink);
        }
    }

    private static void AppendShape(Canvas canvas, ShapeElement s)
    {
        // An empty, transparent or unparsable fill gives null and an outline-only shape; with
        // neither fill nor stroke, Paint ends the path without painting.
        var fill = ParseColor(s.Fill);
        // The outline colour is looked up only when the border thickness is positive.
        var stroke = s.BorderThickness > 0 ? ParseColor(SvgExporter.ColorOf(s, "#000000")) : null;
        double strokeWidth = Math.Max(0, s.BorderThickness);
        switch (s.Shape)
        {
            case ShapeKind.Ellipse:
                canvas.Ellipse(s.X, s.Y, s.Width, s.Height, fill, stroke, strokeWidth);
                return;
            // IsoWarning is drawn as the same plain triangle as Triangle: apex at top centre, base
            // along the bottom edge.
            case ShapeKind.Triangle:
            case ShapeKind.IsoWarning:
                canvas.Polygon(new[] { (s.X + s.Width / 2.0, s.Y), (s.X + s.Width, s.Y + s.Height), (s.X, s.Y + s.Height) }, fill, stroke, strokeWidth);
                return;
            case ShapeKind.Rhombus:
                canvas.Polygon(new[] { (s.X + s.Width / 2.0, s.Y), (s.X + s.Width, s.Y + s.Height / 2.0), (s.X + s.Width / 2.0, s.Y + s.Height), (s.X, s.Y + s.Height / 2.0) }, fill, stroke, strokeWidth);
                return;
            // Rectangle and any other shape kind are drawn as a box.
            default:
                canvas.Rect(s.X, s.Y, s.Width, s.Height, fill, stroke, strokeWidth);
                return;
        }
    }

    private static void AppendLine(Canvas canvas, LineElement l)
    {
        // Coordinates come straight from the line's own points because RenderCore applies no
        // rotation matrix to lines.
        var start = l.StartPoint;
        var end = l.PaperEndPoint;
        var color = ParseColor(SvgExporter.ColorOf(l, "#000000")) ?? (0, 0, 0);
        // Dash entries are millimetres; StrokeLine converts them to points.
        double[]? dash = l.LineStyle switch
        {
            LineStyleKind.Dash => new[] { 2.0, 1.2 },
            LineStyleKind.Dot => new[] { 0.4, 1.0 },
            LineStyleKind.DashDot => new[] { 2.0, 1.0, 0.4, 1.0 },
            _ => null,
        };
        // Thickness is raised to at least 0.2 px, so a zero or negative thickness still yields a
        // thin stroke.
        canvas.StrokeLine(start.X, start.Y, end.X, end.Y, color, Math.Max(0.2, l.Thickness), dash);
    }

    private static void AppendImage(Canvas canvas, ImageElement im)
    {
        // The border goes first so the bitmap covers the border fill.
        AppendBorder(canvas, im.Border, im.X, im.Y, im.Width, im.Height);
        var bitmap = im.Image;
        if (bitmap == null)
            return;
        // The bitmap is stretched to the element box without keeping its aspect ratio.
        canvas.DrawBitmap(bitmap, im.X, im.Y, im.Width, im.Height);
    }

    private static void AppendTable(Canvas canvas, TableElement table)
    {
        // Row and column counts below one are treated as one, so cellW never divides by zero.
        int rows = Math.Max(1, table.Rows);
        int columns = Math.Max(1, table.Columns);
        double cellW = table.Width / columns;
        // The offsets are read as rows + 1 edges measured from the table top; when fewer come
        // back, rows are spread evenly, e.g. height 90 with 3 rows gives 0, 30, 60, 90.
        double[] rowOffsets = table.ResolveRowOffsets();
        if (rowOffsets.Length < rows + 1)
        {
            rowOffsets = new double[rows + 1];
            for (int r = 0; r <= rows; r++)
                rowOffsets[r] = table.Height * r / rows;
        }
        var border = ParseColor(table.BorderColor) ?? (0, 0, 0);
        double gridW = Math.Max(0, table.BorderThickness);
        bool gridEnabled = table.BorderThickness > 0;
        // The surface is painted first; a non-solid brush becomes white.
        canvas.FillRect(table.X, table.Y, table.Width, table.Height, ParseBrush(table.SurfaceBrush) ?? (1, 1, 1));
        if (gridEnabled)
            canvas.Rect(table.X, table.Y, table.Width, table.Height, null, border, gridW);
        // Vertical grid segments are drawn row by row and only where the cells on either side have
        // different anchors, so merged cells show no internal line; the loop below applies the
        // same rule to horizontal segments.
        for (int col = 1; col < columns; col++)
            for (int row = 0; row < rows; row++)
                if (gridEnabled && !ReferenceEquals(table.AnchorAt(row, col - 1), table.AnchorAt(row, col)))
                {
                    double x = table.X + col * cellW;
                    canvas.StrokeLine(x, table.Y + rowOffsets[row], x, table.Y + rowOffsets[row + 1], border, gridW, null);
                }
        for (int row = 1; row < rows; row++)
            for (int col = 0; col < columns; col++)
                if (gridEnabled && !ReferenceEquals(table.AnchorAt(row - 1, col), table.AnchorAt(row, col)))
                {
                    double y = table.Y + rowOffsets[row];
                    canvas.StrokeLine(table.X + col * cellW, y, table.X + (col + 1) * cellW, y, border, gridW, null);
                }
        var foreground = ParseColor(table.Foreground) ?? (0, 0, 0);
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < columns; col++)
            {
                var cell = table.CellAt(row, col);
                // Covered cells and cells without text are skipped, so a spanning cell's text is
                // drawn once from its own position.
                if (cell == null || cell.IsCovered || string.IsNullOrEmpty(cell.RenderText))
                    continue;
                // Spans widen the text box, and the row span is clamped to the table, e.g. a cell
                // in row 2 spanning 3 rows of a 4-row table ends at edge 4.
                double cellWidth = cellW * Math.Max(1, cell.ColumnSpan);
                int bottomRow = Math.Clamp(row + Math.Max(1, cell.RowSpan), row + 1, rows);
                double cellHeight = rowOffsets[bottomRow] - rowOffsets[row];
                // Cells use a fixed line height of 1.2 and the table's single foreground colour
                // and font settings.
                AppendTextIn(canvas, cell.RenderText, table.X + col * cellW, table.Y + rowOffsets[row], cellWidth, cellHeight,
                    cell.ResolvedFontSize, (int)cell.ResolvedTextAlignment, (int)cell.ResolvedTextVerticalAlignment, 1.2,
                    foreground, table.FontFamily, table.Bold, table.Italic);
            }
    }

    /// <summary>Draw the region of the raster page where a non-vector element sits.</summary>
    private static void AppendRasterFallback(Canvas canvas, ElementBase el, RenderTargetBitmap? page)
    {
        if (page == null)
            return;
        // Example: each model px is 3.125 bitmap px, so an element at X 10 with width 20 crops
        // from 31.25 over 62.5 pixels, rounded up to a 63-pixel bitmap.
        const double pxScale = FallbackDpi / ModelDpi;
        // Crop region in page-bitmap pixel space: element bounds × same scale as the raster page.
        var raw = new Rect(el.X * pxScale, el.Y * pxScale, Math.Max(1, el.Width * pxScale), Math.Max(1, el.Height * pxScale));
        // Clamp to the page: an element straddling the page edge is cropped, one entirely outside is skipped.
        if (raw.X < 0 || raw.Y < 0 || raw.Right > page.PixelSize.Width || raw.Bottom > page.PixelSize.Height)
        {
            double x1 = Math.Max(0, raw.X), y1 = Math.Max(0, raw.Y);
            double x2 = Math.Min(page.PixelSize.Width, raw.Right), y2 = Math.Min(page.PixelSize.Height, raw.Bottom);
            if (x2 - x1 < 1 || y2 - y1 < 1)
                return;
            raw = new Rect(x1, y1, x2 - x1, y2 - y1);
        }
        // The crop is copied into its own bitmap, then placed back in model px by dividing by the
        // same scale.
        int pw = (int)Math.Ceiling(raw.Width), ph = (int)Math.Ceiling(raw.Height);
        using var crop = new RenderTargetBitmap(new PixelSize(Math.Max(1, pw), Math.Max(1, ph)));
        using (var g = crop.CreateDrawingContext())
            g.DrawImage(page, raw, new Rect(0, 0, pw, ph));
        canvas.DrawBitmap(crop, raw.X / pxScale, raw.Y / pxScale, raw.Width / pxScale, raw.Height / pxScale);
    }

    // ---- color parsing ----
    /// <summary>
    /// Solid colour → rgb in 0..1, composited over white (PDF has no alpha here). Returns <c>null</c> for empty,
    /// transparent or unparsable text.
    /// </summary>
    private static (double R, double G, double B)? ParseColor(string? text)
    {
        // Blend composites one channel over white, e.g. #80FF0000 gives alpha ≈ 0.502 and rgb (1,
        // 0.498, 0.498).
        double Blend(byte channel, double alpha) => Math.Round((channel * alpha + 255 * (1 - alpha)) / 255.0, 4);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (string.Equals(text, "Transparent", StringComparison.OrdinalIgnoreCase))
            return null;
        // Anything Avalonia's Color.TryParse accepts, such as #RRGGBB, #AARRGGBB or a named
        // colour, is allowed.
        if (!Color.TryParse(text, out var c))
            return null;
        double a = c.A / 255.0;
        return (Blend(c.R, a), Blend(c.G, a), Blend(c.B, a));
    }

    /// <summary>Solid brush → rgb composited over white; any other brush (e.g. gradients) yields <c>null</c>.</summary>
    private static (double R, double G, double B)? ParseBrush(IBrush? brush)
    {
        double Blend(byte channel, double alpha) => Math.Round((channel * alpha + 255 * (1 - alpha)) / 255.0, 4);
        if (brush is not ISolidColorBrush solid)
            return null;
        var c = solid.Color;
        // The brush opacity multiplies the colour alpha, so a 50% opaque brush of a 50% alpha
        // colour blends at 25%.
        double alpha = (c.A / 255.0) * solid.Opacity;
        return (Blend(c.R, alpha), Blend(c.G, alpha), Blend(c.B, alpha));
    }

    /// <summary>
    /// Rounded to four decimals and formatted with the invariant culture, so every number in the
    /// content stream uses a period as decimal separator.
    /// </summary>
    internal static string N(double v) => Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);

    // ---- font resolution ----
    /// <summary>
    /// Resolves a comma-joined family string to a SkiaSharp typeface. Generic CSS names such as
    /// "system-ui" or "sans-serif" are skipped so the first concrete family is used; the result is cached.
    /// </summary>
    private static class Typefaces
    {
        /// <summary>
        /// Failed lookups are cached as null too, so a family whose lookup threw is not tried
        /// again.
        /// </summary>
        private static readonly Dictionary<(string Family, bool Bold, bool Italic), SKTypeface?> Cache = new();

        internal static SKTypeface? Resolve(string? family, bool bold, bool italic)
        {
            // Family strings that normalise to the same name share one cache entry.
            var key = (NormalizeFamily(family), bold, italic);
            if (Cache.TryGetValue(key, out var cached))
                return cached;
            SKTypeface? resolved;
            try
            {
                var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                // The styled lookup is tried first, then the plain family, then SkiaSharp's
                // default face.
                resolved = SKTypeface.FromFamilyName(key.Item1, style)
                           ?? SKTypeface.FromFamilyName(key.Item1)
                           ?? SKTypeface.Default;
            }
            catch
            {
                resolved = null;
            }
            Cache[key] = resolved;
            return resolved;
        }

        // First non-generic family name of the list, without quotes; empty when none is given.
        private static string NormalizeFamily(string? family)
        {
            if (string.IsNullOrWhiteSpace(family))
                return string.Empty;
            foreach (var candidate in family.Split(','))
            {
                // Example: "'Segoe UI', sans-serif" yields Segoe UI, while "system-ui, sans-serif"
                // yields an empty string.
                var name = candidate.Trim().Trim('\'', '"');
                if (name.Length > 0 && !name.Equals("sans-serif", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("serif", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("monospace", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("system-ui", StringComparison.OrdinalIgnoreCase))
                    return name;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Collects the content stream and image data for one page; callers pass model px from the
    /// top-left and each method converts to points on output.
    /// </summary>
    private sealed class Canvas
    {
        private readonly double _pageHeightPt;
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// Encoded image objects in drawing order; entry i is the resource named Im i and object 5
        /// + i in ToPdf.
        /// </summary>
        private readonly List<byte[]> _images = new();

        internal Canvas(double pageHeightPt)
        {
            _pageHeightPt = pageHeightPt;
        }

        /// <summary>
        /// Flips to PDF's bottom-up axis: on a 100 mm page (283.46 pt), y 96 px maps to 283.46 − 72
        /// = 211.46 pt.
        /// </summary>
        internal double Y(double yPx) => _pageHeightPt - yPx * PxToPt;

        internal void AppendRaw(string ops) => _sb.Append(ops).Append('\n');

        internal void Reset() => _sb.Clear();

        /// <summary>
        /// Takes the page size in points, not px, and paints from the page origin.
        /// </summary>
        internal void FillWhite(double pageW, double pageH)
        {
            _sb.Append("1 1 1 rg\n").Append("0 0 ")
                .Append(PdfVectorExporter.N(pageW)).Append(' ').Append(PdfVectorExporter.N(pageH)).Append(" re f\n");
        }

        internal void Save() => _sb.Append("q\n");

        internal void Restore() => _sb.Append("Q\n");

        internal void FillRect(double xPx, double yPx, double wPx, double hPx, (double R, double G, double B) color)
        {
            // Only the fill colour is set, so the stroke state is left unchanged; the colour
            // persists until the element's Restore.
            SetFill(color);
            AppendRect(xPx, yPx, wPx, hPx);
            _sb.Append("f\n");
        }

        internal void Rect(double xPx, double yPx, double wPx, double hPx, (double, double, double)? fill, (double, double, double)? stroke, double strokeWidthPx)
        {
            // The re op only records the path; Paint then decides whether it is filled, stroked or
            // both.
            AppendRect(xPx, yPx, wPx, hPx);
            Paint(fill, stroke, strokeWidthPx);
        }

        internal void Ellipse(double xPx, double yPx, double wPx, double hPx, (double, double, double)? fill, (double, double, double)? stroke, double strokeWidthPx)
        {
            // kappa = 4/3·(√2 − 1) places the Bezier handles so four cubic quarter arcs
            // approximate the ellipse; the path starts at the rightmost point and runs through
            // top, left and bottom.
            double cx = (xPx + wPx / 2.0) * PxToPt, cy = Y(yPx + hPx / 2.0);
            double rx = wPx / 2.0 * PxToPt, ry = hPx / 2.0 * PxToPt;
            const double kappa = 0.5522847498307936;
            _sb.Append(PdfVectorExporter.N(cx + rx)).Append(' ').Append(PdfVectorExporter.N(cy)).Append(" m\n");
            _sb.Append(Curve(cx + rx, cy + kappa * ry, cx + kappa * rx, cy + ry, cx, cy + ry));
            _sb.Append(Curve(cx - kappa * rx, cy + ry, cx - rx, cy + kappa * ry, cx - rx, cy));
            _sb.Append(Curve(cx - rx, cy - kappa * ry, cx - kappa * rx, cy - ry, cx, cy - ry));
            _sb.Append(Curve(cx + kappa * rx, cy - ry, cx + rx, cy - kappa * ry, cx + rx, cy));
            _sb.Append("h\n");
            Paint(fill, stroke, strokeWidthPx);
        }

        internal void Polygon(IReadOnlyList<(double X, double Y)> points, (double, double, double)? fill, (double, double, double)? stroke, double strokeWidthPx)
        {
            // Fewer than three points enclose no area and are ignored.
            if (points.Count < 3)
                return;
            _sb.Append(PdfVectorExporter.N(points[0].X * PxToPt)).Append(' ').Append(PdfVectorExporter.N(Y(points[0].Y))).Append(" m\n");
            for (int i = 1; i < points.Count; i++)
                _sb.Append(PdfVectorExporter.N(points[i].X * PxToPt)).Append(' ').Append(PdfVectorExporter.N(Y(points[i].Y))).Append(" l\n");
            _sb.Append("h\n");
            Paint(fill, stroke, strokeWidthPx);
        }

        /// <summary>Dash pattern entries are millimetres, converted mm → pt.</summary>
        internal void StrokeLine(double x1Px, double y1Px, double x2Px, double y2Px, (double R, double G, double B) color, double widthPx, double[]? dash)
        {
            SetStroke(color);
            // Caps are butt and joins miter, and the dash is set on every call, with [] for a
            // solid line.
            _sb.Append(PdfVectorExporter.N(widthPx * PxToPt)).Append(" w\n");
            _sb.Append("0 J 0 j\n");
            if (dash != null && dash.Length > 0)
            {
                _sb.Append('[');
                for (int i = 0; i < dash.Length; i++)
                {
                    if (i > 0) _sb.Append(' ');
                    // Dash entries are millimetres, as SVG and the canvas read them: {2, 1.2}
                    // becomes about 5.67 pt and 3.4 pt at any line width.
                    _sb.Append(PdfVectorExporter.N(dash[i] * MmToPt));
                }
                _sb.Append("] 0 d\n");
            }
            else
                _sb.Append("[] 0 d\n");
            _sb.Append(PdfVectorExporter.N(x1Px * PxToPt)).Append(' ').Append(PdfVectorExporter.N(Y(y1Px))).Append(" m\n");
            _sb.Append(PdfVectorExporter.N(x2Px * PxToPt)).Append(' ').Append(PdfVectorExporter.N(Y(y2Px))).Append(" l S\n");
        }

        internal void DrawBitmap(Bitmap bitmap, double xPx, double yPx, double wPx, double hPx)
        {
            // Item1 of ImageObject is the encoded image object; the index is taken before adding,
            // so it equals the entry's position in _images.
            var bytes = PdfFileWriter.ImageObject(bitmap).Item1;
            int index = _images.Count;
            _images.Add(bytes);
            double pw = wPx * PxToPt, ph = hPx * PxToPt;
            _sb.Append("q\n");
            // Image space is the unit square, so scaling by the box size in points and translating
            // to its bottom-left corner fills the element box.
            _sb.Append(PdfVectorExporter.N(pw)).Append(" 0 0 ").Append(PdfVectorExporter.N(ph)).Append(' ').Append(PdfVectorExporter.N(xPx * PxToPt)).Append(' ').Append(PdfVectorExporter.N(Y(yPx + hPx))).Append(" cm\n");
            _sb.Append('/').Append("Im").Append(index).Append(" Do\n");
            _sb.Append("Q\n");
        }

        /// <summary>
        /// Paint one pre-laid-out text run as glyph outlines, filled once with the given colour.
        /// </summary>
        internal void DrawTextRun(string text, double originXPx, double baselinePx, SKFont font, (double R, double G, double B) color)
        {
            // All glyph outlines are gathered first so the whole run is filled by one f with the
            // nonzero rule.
            var glyphs = font.GetGlyphs(text);
            if (glyphs == null || glyphs.Length == 0)
                return;
            var positions = font.GetGlyphPositions(text);
            var sb = new StringBuilder();
            double originX = originXPx * PxToPt;
            double baseY = Y(baselinePx);
            for (int i = 0; i < glyphs.Length; i++)
            {
                using var glyphPath = font.GetGlyphPath(glyphs[i]);
                if (glyphPath == null)
                    continue;
                // Positions are font pixels from the run origin; y is subtracted because Skia's y
                // grows downward.
                float offsetX = positions != null && i < positions.Length ? positions[i].X : 0f;
                float offsetY = positions != null && i < positions.Length ? positions[i].Y : 0f;
                EmitPath(sb, glyphPath, originX + offsetX * PxToPt, baseY - offsetY * PxToPt);
            }
            // A run whose glyphs have no outlines, such as only spaces, writes nothing, not even a
            // colour.
            if (sb.Length == 0)
                return;
            SetFill(color);
            _sb.Append(sb).Append("f\n");
        }

        private void AppendRect(double xPx, double yPx, double wPx, double hPx)
        {
            // The re operator takes the lower-left corner, hence Y(yPx + hPx); negative sizes are
            // clamped to zero.
            _sb.Append(PdfVectorExporter.N(xPx * PxToPt))
                .Append(' ').Append(PdfVectorExporter.N(Y(yPx + hPx))).Append(' ').Append(PdfVectorExporter.N(Math.Max(0, wPx) * PxToPt))
                .Append(' ').Append(PdfVectorExporter.N(Math.Max(0, hPx) * PxToPt)).Append(" re\n");
        }

        private void Paint((double, double, double)? fill, (double, double, double)? stroke, double strokeWidthPx)
        {
            if (stroke.HasValue)
            {
                SetStroke(stroke.Value);
                // The dash is reset to solid here, so shape outlines are always continuous.
                _sb.Append(PdfVectorExporter.N(Math.Max(0, strokeWidthPx) * PxToPt)).Append(" w\n0 J 0 j\n[] 0 d\n");
            }
            if (fill.HasValue)
            {
                SetFill(fill.Value);
            }
            // B fills then strokes, f fills, S strokes, and n ends the path with no paint.
            _sb.Append(fill.HasValue && stroke.HasValue ? "B\n" : fill.HasValue ? "f\n" : stroke.HasValue ? "S\n" : "n\n");
        }

        private void SetFill((double R, double G, double B) c) => _sb.Append(PdfVectorExporter.N(c.R)).Append(' ').Append(PdfVectorExporter.N(c.G)).Append(' ').Append(PdfVectorExporter.N(c.B)).Append(" rg\n");

        private void SetStroke((double R, double G, double B) c) => _sb.Append(PdfVectorExporter.N(c.R)).Append(' ').Append(PdfVectorExporter.N(c.G)).Append(' ').Append(PdfVectorExporter.N(c.B)).Append(" RG\n");

        private static string Curve(double c1x, double c1y, double c2x, double c2y, double x, double y) =>
            PdfVectorExporter.N(c1x) + " " + PdfVectorExporter.N(c1y) + " " + PdfVectorExporter.N(c2x) + " " + PdfVectorExporter.N(c2y) + " " + PdfVectorExporter.N(x) + " " + PdfVectorExporter.N(y) + " c\n";

        /// <summary>Translate SKPath verbs into PDF path operators; quads are elevated to cubics.</summary>
        private static void EmitPath(StringBuilder sb, SKPath path, double originX, double originY)
        {
            // Skia's raw iterator repeats the previous end point in pts[0] for Line, Quad, Conic
            // and Cubic, so segment data starts at pts[1].
            var pts = new SKPoint[4];
            var it = path.CreateRawIterator();
            // curX/curY track the pen in PDF points because quad elevation needs the segment
            // start; Close returns them to the subpath start.
            double startX = 0, startY = 0, curX = 0, curY = 0;
            SKPathVerb verb;
            while ((verb = it.Next(pts)) != SKPathVerb.Done)
                switch (verb)
                {
                    case SKPathVerb.Move:
                        curX = startX = originX + pts[0].X * PxToPt;
                        curY = startY = originY - pts[0].Y * PxToPt;
                        sb.Append(PdfVectorExporter.N(curX)).Append(' ').Append(PdfVectorExporter.N(curY)).Append(" m\n");
                        break;
                    case SKPathVerb.Line:
                        curX = originX + pts[1].X * PxToPt;
                        curY = originY - pts[1].Y * PxToPt;
                        sb.Append(PdfVectorExporter.N(curX)).Append(' ').Append(PdfVectorExporter.N(curY)).Append(" l\n");
                        break;
                    case SKPathVerb.Quad:
                    {
                        double qx = originX + pts[1].X * PxToPt, qy = originY - pts[1].Y * PxToPt;
                        double ex = originX + pts[2].X * PxToPt, ey = originY - pts[2].Y * PxToPt;
                        // Each cubic control lies two thirds of the way from an end point toward
                        // the quad control, e.g. from (0,0) via (3,3) to (6,0) gives controls
                        // (2,2) and (4,2).
                        double c1x = curX + 2.0 / 3.0 * (qx - curX), c1y = curY + 2.0 / 3.0 * (qy - curY);
                        double c2x = ex + 2.0 / 3.0 * (qx - ex), c2y = ey + 2.0 / 3.0 * (qy - ey);
                        sb.Append(Curve(c1x, c1y, c2x, c2y, ex, ey));
                        curX = ex;
                        curY = ey;
                        break;
                    }
                    case SKPathVerb.Conic:
                    {
                        // Conics are approximated as quads (the weight is ignored).
                        double qx = originX + pts[1].X * PxToPt, qy = originY - pts[1].Y * PxToPt, ex = originX + pts[2].X * PxToPt, ey = originY - pts[2].Y * PxToPt;
                        double c1x = curX + 2.0 / 3.0 * (qx - curX), c1y = curY + 2.0 / 3.0 * (qy - curY), c2x = ex + 2.0 / 3.0 * (qx - ex), c2y = ey + 2.0 / 3.0 * (qy - ey);
                        sb.Append(Curve(c1x, c1y, c2x, c2y, ex, ey));
                        curX = ex;
                        curY = ey;
                        break;
                    }
                    case SKPathVerb.Cubic:
                        sb.Append(Curve(originX + pts[1].X * PxToPt, originY - pts[1].Y * PxToPt,
                            originX + pts[2].X * PxToPt, originY - pts[2].Y * PxToPt,
                            originX + pts[3].X * PxToPt, originY - pts[3].Y * PxToPt));
                        curX = originX + pts[3].X * PxToPt;
                        curY = originY - pts[3].Y * PxToPt;
                        break;
                    case SKPathVerb.Close:
                        sb.Append("h\n");
                        curX = startX;
                        curY = startY;
                        break;
                }
        }

        internal byte[] ToPdf(double pageWidthPt, double pageHeightPt)
        {
            // Everything written to _sb is operator names and numbers, so ASCII encoding keeps it
            // intact.
            byte[] content = Encoding.ASCII.GetBytes(_sb.ToString());
            // Object numbering: 1 = catalog, 2 = pages, 3 = page, 4 = content, 5+ = images.
            string resources;
            // With no images, the page gets an empty resource dictionary.
            if (_images.Count == 0)
                resources = "<< >>";
            else
            {
                var res = new StringBuilder("<< /XObject << ");
                for (int i = 0; i < _images.Count; i++)
                    res.Append('/').Append("Im").Append(i).Append(' ').Append(5 + i).Append(" 0 R ");
                res.Append(">> >>");
                resources = res.ToString();
            }
            // List order fixes the object numbers, so the images must follow the four fixed
            // objects to match the 5 + i references above.
            var extra = new List<byte[]>
            {
                PdfFileWriter.Ascii("<< /Type /Catalog /Pages 2 0 R >>"),
                PdfFileWriter.Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
                PdfFileWriter.PageObject(resources, pageWidthPt, pageHeightPt, 4),
                PdfFileWriter.ContentStream(content),
            };
            extra.AddRange(_images);
            using var ms = new MemoryStream();
            PdfFileWriter.Write(ms, extra);
            return ms.ToArray();
        }
    }
}
