/*
 * Turns a label's elements into one SVG document whose user units are millimetres, converting the
 * model's 96 DPI pixel coordinates at every emitted number. Render filters and orders the
 * elements, then hands each one to a type-specific Append method that writes into its own builder,
 * and wraps that output in a rotation group when needed. Text, tables, shapes, lines and borders
 * become native SVG primitives. Barcodes are rebuilt from the ZXing pixel matrix as merged dark
 * rectangles. Icons are cropped from a single page raster that Render creates up front and
 * disposes at the end, and images are embedded as base64 data.
 */
using System.Globalization;
using System.Text;
using BelreLia.Models;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.PDF417;
using ZXing.QrCode;
using ZXing.Rendering;

namespace BelreLia.Core.Export;

/// <summary>
/// 矢量 SVG 导出（SVG 1.1）。
///
/// 条码与二维码由 ZXing 算出像素矩阵，再按暗格合并成矩形输出，
/// 条或码本身不会因为缩放或打印机 DPI 而失真。
/// 图标元素以整页光栅化后裁剪出的位图内嵌。
/// </summary>
public static class SvgExporter
{
    /// <summary>
    /// Model coordinates are pixels at this density, so 96 px maps to one inch, which is 25.4 mm.
    /// </summary>
    const double ModelDpi = 96d;
    /// <summary>
    /// Dots per inch of the shared page raster; AppendRasterFallback divides by ModelDpi to map
    /// model pixels to raster pixels.
    /// </summary>
    const int FallbackDpi = 300; // 仅用于图标元素的兜底光栅化

    /// <summary>
    /// Converts model pixels to millimetres, for example 48 px becomes 12.7 mm.
    /// </summary>
    static double Mm(double px)
        => px * 25.4 / ModelDpi;

    /// <summary>保留 4 位小数；用不变文化，绝不能出现逗号小数点。</summary>
    static string N(double v)
        => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);

    /// <summary>渲染整张标签为 SVG 文本。</summary>
    public static string Render(IEnumerable<ElementBase> elements, double widthMm, double heightMm)
    {
        // OrderBy is a stable sort, so elements with equal ZIndex keep their input order, and
        // later elements are painted over earlier ones.
        var ordered = elements.Where(e => e.VisibleAndNotEmpty).OrderBy(e => e.ZIndex).ToList();

        // 仅当页面里真有图标元素时，才光栅化一次作为图标的兜底。
        // 普通标签完全走矢量，不会触发这次渲染。
        RenderTargetBitmap? page = null;
        if (ordered.Any(e => e is IconSymbolElement))
            page = PngExporter.Render(ordered, widthMm, heightMm, FallbackDpi);

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>");
            // The viewBox has the same numbers as the mm width and height, so one user unit equals
            // one millimetre and every later coordinate only needs Mm().
            sb.AppendLine(
            $@"<svg xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" " +
            $@"width=""{N(widthMm)}mm"" height=""{N(heightMm)}mm"" " +
            $@"viewBox=""0 0 {N(widthMm)} {N(heightMm)}"">");
            sb.AppendLine($@"  <title>BelreLia 标签 {N(widthMm)}×{N(heightMm)}mm</title>");
            // A white page background is painted first, under every element.
            sb.AppendLine($@"  <rect x=""0"" y=""0"" width=""{N(widthMm)}"" height=""{N(heightMm)}"" fill=""#FFFFFF""/>");

            foreach (var e in ordered)
            {
                // Each element is written into its own builder so an element that produced nothing
                // can be skipped and any output can be wrapped in a rotation group as a whole.
                var element = new StringBuilder();

                // Elements of any type not listed here produce no output.
                switch (e)
                {
                    case TextElement t:
                        AppendText(element, t, t.DisplayText ?? t.Text, t.FontSize);
                        break;
                    case SerialElement s:
                        AppendText(element, s, s.PreviewValue, s.FontSize);
                        break;
                    case BarcodeElement b:
                        AppendBarcode(element, b);
                        break;
                    case ShapeElement sh:
                        AppendShape(element, sh);
                        break;
                    case LineElement l:
                        AppendLine(element, l);
                        break;
                    case ImageElement im:
                        AppendImage(element, im);
                        break;
                    case TableElement tbl:
                        AppendTable(element, tbl);
                        break;
                    case IconSymbolElement icon:
                        AppendRasterFallback(element, icon, page, widthMm);
                        break;
                }

                // Types with nothing to emit, for example an icon when no page raster exists, are
                // dropped here without an empty group.
                if (element.Length == 0)
                    continue;

                // 旋转绕元素中心；线条端点已含角度，不再叠加旋转。
                if (Math.Abs(e.Rotation) > 0.01 && e is not LineElement)
                {
                    // For example, X = 10 px and Width = 20 px give a centre at 20 px, which is
                    // 5.2917 mm.
                    var centerX = N(Mm(e.X + e.Width / 2));
                    var centerY = N(Mm(e.Y + e.Height / 2));
                    sb.AppendLine($@"  <g transform=""rotate({N(e.Rotation)} {centerX} {centerY})"">");
                    sb.Append(element);
                    sb.AppendLine("  </g>");
                }
                else
                {
                    sb.Append(element);
                }
            }

            sb.AppendLine("</svg>");
            return sb.ToString();
        }
        finally
        {
            // Runs even if an Append method throws, so the page raster is always released.
            page?.Dispose();
        }
    }

    /// <summary>渲染并写入文件。文本一律 UTF-8 无 BOM。</summary>
    public static void Export(IEnumerable<ElementBase> elements, double widthMm, double heightMm, string filePath)
        => File.WriteAllText(filePath, Render(elements, widthMm, heightMm), new UTF8Encoding(false));

    /// <summary>
    /// Writes an optional fill and a stroke around an element's box, expanded outward by the border
    /// margins. All inputs are in pixels.
    /// </summary>
    static void AppendBorder(StringBuilder sb, ElementBorder border, double x, double y, double width, double height)
    {
        var fillBrush = border.FillBrush;
        var lineBrush = border.LineBrush;
        if (border.Type == ElementBorderType.None && fillBrush is null)
            return;

        var margin = border.MarginPx; // 边距把边框从元素矩形向外展开。
        // For example, x = 10 with a left margin of 2 starts the border at 8, and a width of 50
        // with margins 2 and 3 becomes 55.
        var ox = x - margin.Left;
        var oy = y - margin.Top;
        var boundsWidth = width + margin.Left + margin.Right;
        var boundsHeight = height + margin.Top + margin.Bottom;
        if (boundsWidth <= 0 || boundsHeight <= 0)
            return;

        // The fill is written before the strokes so the strokes are painted on top of it.
        if (fillBrush is not null)
            sb.AppendLine(BorderShape(border, ox, oy, boundsWidth, boundsHeight,
                $@"fill=""{BrushColor(fillBrush)}"" fill-opacity=""{BrushOpacity(fillBrush)}"""));

        if (border.Type == ElementBorderType.None
            || border.ThicknessMaxPx <= 0
            || lineBrush is null)
            return;

        // 虚线长度按最大线宽缩放。
        var dash = border.DashStyleValue;
        // Dash entries are multiples of the line width; for example, dashes (2, 1) with a maximum
        // thickness of 3 px become "6 3".
        var dashes = dash?.Dashes is { } values
            ? " stroke-dasharray=\"" + string.Join(" ",
                values.Select(v => N(v * border.ThicknessMaxPx))) + "\""
            : "";
        var join = border.JoinValue switch
        {
            PenLineJoin.Bevel => "bevel",
            PenLineJoin.Round => "round",
            _ => "miter"
        };

        // 非等宽边框按最大线宽描一个形状。
        if (!border.ThicknessIsUniform)
        {
            sb.AppendLine(BorderShape(border, ox, oy, boundsWidth, boundsHeight,
                $@"fill=""none"" stroke=""{BrushColor(lineBrush)}"" stroke-opacity=""{BrushOpacity(lineBrush)}"" " +
                $@"stroke-width=""{N(Mm(border.ThicknessMaxPx))}"" stroke-linejoin=""{join}""{dashes}"));
            return;
        }

        // 复合线的每条子线按比例从内向外依次展开。
        var compoundCenter = border.ThicknessTop;
        var inset = 0d;
        // If CompoundWidths is empty, no stroke is written even though a thickness is set.
        for (var line = 0; line < border.CompoundWidths.Length; line++)
        {
            // For example, ThicknessTop 4 with widths [0.25, 0.25] and gaps [0.5] gives stroke 1
            // at localInset 0.5, then inset 3, so the second stroke sits at localInset 3.5 further
            // outward.
            var stroke = border.CompoundWidths[line] * compoundCenter;
            var localInset = inset + stroke / 2;
            sb.AppendLine(BorderShape(border,
                ox - localInset, oy - localInset,
                boundsWidth + localInset * 2, boundsHeight + localInset * 2,
                $@"fill=""none"" stroke=""{BrushColor(lineBrush)}"" stroke-opacity=""{BrushOpacity(lineBrush)}"" " +
                $@"stroke-width=""{N(Mm(stroke))}"" stroke-linejoin=""{join}""{dashes}"));
            // Once the gaps run out, inset stops growing and any remaining strokes share the last
            // offset.
            if (line < border.CompoundGaps.Length)
                inset += stroke + border.CompoundGaps[line] * compoundCenter;
        }
    }

    /// <summary>
    /// Builds one element string in millimetres from a pixel box, with the caller's fill or stroke
    /// attributes appended verbatim.
    /// </summary>
    static string BorderShape(ElementBorder border, double x, double y, double w, double h, string attributes)
    {
        if (border.Type == ElementBorderType.Ellipse)
            return $@"  <ellipse cx=""{N(Mm(x + w / 2))}"" cy=""{N(Mm(y + h / 2))}"" " +
                   $@"rx=""{N(Mm(w / 2))}"" ry=""{N(Mm(h / 2))}"" {attributes}/>";

        var radii = border.IsRounded ? border.CornerRadii : (0, 0, 0, 0);
        if (radii.Item1 <= 0 && radii.Item2 <= 0 && radii.Item3 <= 0 && radii.Item4 <= 0)
            return $@"  <rect x=""{N(Mm(x))}"" y=""{N(Mm(y))}"" width=""{N(Mm(w))}"" height=""{N(Mm(h))}"" {attributes}/>";

        // Each radius is clamped to half the shorter side; for example, w = 40 and h = 20 with a
        // radius of 15 give a radius of 10.
        var max = Math.Min(w, h) / 2;
        var tl = Math.Clamp(radii.Item1, 0, max);
        var tr = Math.Clamp(radii.Item2, 0, max);
        var br = Math.Clamp(radii.Item3, 0, max);
        var bl = Math.Clamp(radii.Item4, 0, max);
        // The path goes clockwise from the end of the top-left corner, with sweep flag 1 on each
        // arc; a zero radius gives a degenerate arc that leaves a square corner.
        var path = $@"M {N(Mm(x + tl))} {N(Mm(y))} H {N(Mm(x + w - tr))} " +
                   $@"A {N(Mm(tr))} {N(Mm(tr))} 0 0 1 {N(Mm(x + w))} {N(Mm(y + tr))} " +
                   $@"V {N(Mm(y + h - br))} A {N(Mm(br))} {N(Mm(br))} 0 0 1 {N(Mm(x + w - br))} {N(Mm(y + h))} " +
                   $@"H {N(Mm(x + bl))} A {N(Mm(bl))} {N(Mm(bl))} 0 0 1 {N(Mm(x))} {N(Mm(y + h - bl))} " +
                   $@"V {N(Mm(y + tl))} A {N(Mm(tl))} {N(Mm(tl))} 0 0 1 {N(Mm(x + tl))} {N(Mm(y))} Z";
        return $@"  <path d=""{path}"" {attributes}/>";
    }

    static void AppendText(StringBuilder sb, ElementBase el, string text, double fontSizePx)
    {
        // The border is drawn even when the text is empty, so a framed empty field still shows its
        // frame.
        AppendBorder(sb, el.Border, el.X, el.Y, el.Width, el.Height);
        if (string.IsNullOrEmpty(text)) return;

        AppendTextIn(sb, text, el.X, el.Y, el.Width, el.Height, fontSizePx,
            AlignmentOf(el), VerticalOf(el), LineHeightOf(el),
            Escape(ColorOf(el, "#000000")), Escape(FamilyOf(el)),
            IsBold(el), IsItalic(el));
    }

    /// <summary>
    /// Lays out multiline text inside a pixel box. align 1 centres the text, 0 or 6 aligns it to
    /// the start and any other value to the end; valign 0 places it at the top, 2 at the bottom and
    /// any other value in the middle.
    /// </summary>
    static void AppendTextIn(StringBuilder sb, string text, double boxX, double boxY, double boxW, double boxH,
        double fontSize, int align, int valign, double lineHeight,
        string fill, string family, bool bold, bool italic)
    {
        // CRLF is normalised first so Windows line breaks do not leave a trailing carriage return
        // in each line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var lineSize = Mm(fontSize);
        var step = lineSize * (lineHeight <= 0 ? 1.2 : lineHeight);
        var bx = Mm(boxX);
        var bw = Mm(boxW);
        var by = Mm(boxY);
        var bh = Mm(boxH);

        // 整块文字按垂直对齐放置；每行基线取行顶向下 0.82 倍字号。
        var blockHeight = lineSize + (lines.Length - 1) * step;
        var top = valign switch { 0 => by, 2 => by + bh - blockHeight, _ => by + (bh - blockHeight) / 2 };
        var anchor = align switch { 1 => "middle", 0 or 6 => "start", _ => "end" };
        var x = align switch { 1 => bx + bw / 2, 0 or 6 => bx, _ => bx + bw };
        var weight = bold ? @" font-weight=""bold""" : "";
        var style = italic ? @" font-style=""italic""" : "";
        foreach (var (line, i) in lines.Select((value, index) => (value, index)))
        {
            // Empty lines emit nothing but keep their index i, so the lines after them stay spaced
            // correctly.
            if (string.IsNullOrEmpty(line)) continue;
            var baseline = top + i * step + lineSize * 0.82;
            sb.AppendLine($@"  <text x=""{N(x)}"" y=""{N(baseline)}"" font-family=""{family}"" " +
                          $@"font-size=""{N(lineSize)}"" fill=""{fill}""{weight}{style} " +
                          $@"text-anchor=""{anchor}"" xml:space=""preserve"">{Escape(line)}</text>");
        }
    }

    static void AppendBarcode(StringBuilder sb, BarcodeElement b)
    {
        AppendBorder(sb, b.Border, b.X, b.Y, b.Width, b.Height);
        // A null matrix, for example when the value cannot be encoded, leaves only the border.
        var bits = BarcodeElement.CreatePixelData(b.DisplayValue, b.Symbology, b.ShowText, b.QrErrorCorrection, b.IsGs1);
        if (bits is null) return;

        // 裁掉两侧安静区，让墨水区铺满元素宽度；只输出暗格矩形。
        var (inkLeft, inkWidth) = FindInkRange(bits);
        if (inkWidth <= 0) return;

        // 代码+文字时，条码只占 80% 高度，其余留给文字。
        var textBand = b.ShowText ? Mm(b.Height) * 0.18 : 0;
        var topTextBand = b.ShowText && b.TextAtTop ? textBand : 0;
        var barHeight = b.ShowText ? 0.8 : 1.0;
        var x0 = Mm(b.X);
        var y0 = Mm(b.Y) + topTextBand;
        var w = Mm(b.Width);
        var h = Mm(b.Height) * barHeight;
        // Only ink columns are scaled across the full element width, so the quiet zone columns of
        // the matrix take up no space.
        var cell = w / inkWidth;
        var rowH = h / bits.Height;

        // Each band is a run of identical rows, so a 1D barcode becomes one tall rectangle per bar
        // rather than one per pixel row.
        foreach (var (y1, y2, runs) in MergeBands(BuildRowRuns(bits, inkLeft, inkWidth)))
        {
            var ry = y0 + y1 * rowH;
            var rh = (y2 - y1 + 1) * rowH;
            foreach (var (x1, x2) in runs)
            {
                var rx = x0 + (x1 - inkLeft) * cell;
                var rw = (x2 - x1 + 1) * cell;
                sb.AppendLine($@"  <rect x=""{N(rx)}"" y=""{N(ry)}"" width=""{N(rw)}"" height=""{N(rh)}"" " +
                              $@"fill=""{Escape(b.BarColor)}""/>");
            }
        }

        if (b.ShowText && !string.IsNullOrEmpty(b.DisplayValue))
        {
            var cx = x0 + w / 2;
            // The baseline sits at 95% of the band, measured from the element top when the text is
            // above and from the bar bottom when it is below.
            var ty = b.TextAtTop ? Mm(b.Y) + textBand * 0.95 : y0 + h + textBand * 0.95;
            sb.AppendLine($@"  <text x=""{N(cx)}"" y=""{N(ty)}"" font-family=""monospace"" " +
                          $@"font-size=""{N(textBand)}"" " +
                          $@"fill=""{Escape(b.BarColor)}"" text-anchor=""middle"" xml:space=""preserve"">{Escape(b.DisplayValue!)}</text>");
        }
    }

    /// <summary>
    /// 每一行里各个墨水水平游程 [x1..x2]。
    /// 1D 条码上下行完全等同，QR/DataMatrix/PDF417 等矩阵码则逐行不同，
    /// 不能再假设矩阵是规则方格。
    /// </summary>
    internal static List<(int x1, int x2)[]> BuildRowRuns(PixelData data, int inkLeft, int inkWidth)
    {
        // Returns one array per matrix row, holding inclusive dark runs limited to the columns
        // [inkLeft, inkLeft + inkWidth).
        var result = new List<(int x1, int x2)[]>(data.Height);
        for (var y = 0; y < data.Height; y++)
        {
            var runs = new List<(int x1, int x2)>();
            var x = inkLeft;
            var inkRight = inkLeft + inkWidth;
            while (x < inkRight)
            {
                if (!IsDark(data, x, y)) { x++; continue; }
                // For example, dark pixels at x = 3, 4, 5 and 8 yield the runs (3,5) and (8,8).
                var start = x;
                while (x < inkRight && IsDark(data, x, y)) x++;
                runs.Add((start, x - 1));
            }
            result.Add(runs.ToArray());
        }
        return result;
    }

    /// <summary>相邻且墨水水平区间完全相同的行合并成纵向带。</summary>
    internal static IEnumerable<(int YStart, int YEnd, (int x1, int x2)[] Runs)> MergeBands(
        List<(int x1, int x2)[]> rows)
    {
        // The method is a lazy iterator, so this check and the loop run only when the caller
        // enumerates the result.
        if (rows.Count == 0) yield break;

        var start = 0;
        // The loop runs to rows.Count inclusive so that the last open band is still yielded; y ==
        // rows.Count always ends the band.
        for (var y = 1; y <= rows.Count; y++)
        {
            if (y < rows.Count && SameRuns(rows[y], rows[y - 1])) continue;
            // The band reuses the first row's runs, since every row in it is equal.
            yield return (start, y - 1, rows[start]);
            start = y;
        }
    }

    /// <summary>
    /// Compares runs position by position, so the same intervals in a different order would count
    /// as different.
    /// </summary>
    static bool SameRuns((int x1, int x2)[] a, (int x1, int x2)[] b)
    {
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i].x1 != b[i].x1 || a[i].x2 != b[i].x2) return false;
        return true;
    }

    /// <summary>黑格 = 像素首字节低于 128（每像素 4 字节）。</summary>
    internal static bool IsDark(PixelData data, int x, int y)
    {
        // Assumes 4 bytes per pixel in row-major order, with x and y inside the matrix; only the
        // first byte of each pixel is tested.
        var i = (y * data.Width + x) * 4;
        return data.Pixels[i] < 128;
    }

    /// <summary>
    /// Finds the first and last matrix columns that contain any dark pixel; for example, dark
    /// columns 10 to 109 in a 120-wide matrix give (10, 100).
    /// </summary>
    internal static (int left, int width) FindInkRange(PixelData data)
    {
        int left = -1, right = -1;
        for (var x = 0; x < data.Width; x++)
        {
            var column = false;
            for (var y = 0; y < data.Height; y++)
                if (IsDark(data, x, y)) { column = true; break; }
            if (!column) continue;
            left = left < 0 ? x : left;
            right = x;
        }

        // With no ink at all, the full width is returned; BuildRowRuns then finds no runs, so no
        // rectangles are drawn.
        return left < 0 ? (0, data.Width) : (left, right - left + 1);
    }

    static void AppendShape(StringBuilder sb, ShapeElement s)
    {
        var x = N(Mm(s.X));
        var y = N(Mm(s.Y));
        var w = N(Mm(s.Width));
        var h = N(Mm(s.Height));
        var bw = N(Mm(Math.Max(0, s.BorderThickness)));
        // ColorOf returns the shape's Border string here, and a thickness of zero or less disables
        // the stroke entirely.
        var stroke = s.BorderThickness > 0 ? Escape(ColorOf(s, "#000000")) : "none";
        var fill = FillOf(s.Fill);
        var paint = $@"fill=""{fill}"" stroke=""{stroke}"" stroke-width=""{bw}""";

        // Unlike the other boxed elements, shapes write no ElementBorder; their own
        // BorderThickness draws the outline.
        sb.AppendLine(s.Shape switch
        {
            ShapeKind.Ellipse =>
                $@"  <ellipse cx=""{N(Mm(s.X + s.Width / 2))}"" cy=""{N(Mm(s.Y + s.Height / 2))}"" " +
                $@"rx=""{N(Mm(s.Width / 2))}"" ry=""{N(Mm(s.Height / 2))}"" {paint}/>",
            ShapeKind.Triangle =>
                $@"  <polygon points=""{N(Mm(s.X + s.Width / 2))},{y} {N(Mm(s.X + s.Width))},{N(Mm(s.Y + s.Height))} " +
                $@"{x},{N(Mm(s.Y + s.Height))}"" {paint}/>",
            ShapeKind.Rhombus =>
                $@"  <polygon points=""{N(Mm(s.X + s.Width / 2))},{y} {N(Mm(s.X + s.Width))},{N(Mm(s.Y + s.Height / 2))} " +
                $@"{N(Mm(s.X + s.Width / 2))},{N(Mm(s.Y + s.Height))} {x},{N(Mm(s.Y + s.Height / 2))}"" {paint}/>",
            ShapeKind.IsoWarning =>
                // 警示标志按三角形输出。
                $@"  <polygon points=""{N(Mm(s.X + s.Width / 2))},{y} {N(Mm(s.X + s.Width))},{N(Mm(s.Y + s.Height))} " +
                $@"{x},{N(Mm(s.Y + s.Height))}"" {paint}/>",
            _ => $@"  <rect x=""{x}"" y=""{y}"" width=""{w}"" height=""{h}"" {paint}/>"
        });
    }

    /// <summary>
    /// Rotation is not applied by Render for lines, so the paper-space endpoints alone set the
    /// direction.
    /// </summary>
    static void AppendLine(StringBuilder sb, LineElement l)
    {
        // 端点取纸面坐标，已包含线条角度。
        var start = l.StartPoint;
        var end = l.PaperEndPoint;
        // Dash lengths are fixed millimetre values because user units are mm; they do not scale
        // with thickness.
        var dash = l.LineStyle switch
        {
            LineStyleKind.Dash => @" stroke-dasharray=""2 1.2""",
            LineStyleKind.Dot => @" stroke-dasharray=""0.4 1""",
            LineStyleKind.DashDot => @" stroke-dasharray=""2 1 0.4 1""",
            _ => ""
        };
        // Thickness is raised to at least 0.2 px before conversion, so a zero-width line still
        // shows.
        sb.AppendLine($@"  <line x1=""{N(Mm(start.X))}"" y1=""{N(Mm(start.Y))}"" x2=""{N(Mm(end.X))}"" y2=""{N(Mm(end.Y))}"" " +
                      $@"stroke=""{Escape(ColorOf(l, "#000000"))}"" stroke-width=""{N(Mm(Math.Max(0.2, l.Thickness)))}"" " +
                      $@"stroke-linecap=""butt""{dash}/>");
    }

    static void AppendImage(StringBuilder sb, ImageElement im)
    {
        AppendBorder(sb, im.Border, im.X, im.Y, im.Width, im.Height);
        if (im.Image is null) return;

        using var ms = new MemoryStream();
        // The whole encoded image is inlined as a data URI, so the SVG grows by about four thirds
        // of the encoded byte size.
        im.Image.Save(ms);
        var b64 = Convert.ToBase64String(ms.ToArray());
        // 默认按 PNG 嵌入（Image.Save 无质量参数即 PNG）；源是 JPEG 也仍是 PNG 内容，
        // 这不影响导出的视觉结果，但 mime 标签应如实。
        var mime = b64.StartsWith("iVBOR", StringComparison.Ordinal) ? "image/png" : "image/jpeg";
        // preserveAspectRatio none stretches the image to the element box, whatever its own
        // proportions.
        sb.AppendLine($@"  <image x=""{N(Mm(im.X))}"" y=""{N(Mm(im.Y))}"" width=""{N(Mm(im.Width))}"" " +
                      $@"height=""{N(Mm(im.Height))}"" preserveAspectRatio=""none"" " +
                      $@"xlink:href=""data:{mime};base64,{b64}""/>");
    }

    static void AppendTable(StringBuilder sb, TableElement table)
    {
        // 行列数至少为 1，与设计器的渲染保持一致。
        var rows = Math.Max(1, table.Rows);
        var columns = Math.Max(1, table.Columns);
        var cellWidth = table.Width / columns;
        // Offsets are cumulative row tops in pixels; rows + 1 entries are needed so row r spans
        // offsets[r] to offsets[r + 1].
        var offsets = table.ResolveRowOffsets();
        // 防御：偏移长度不足行数 + 1 时回落为均布。
        if (offsets.Length < rows + 1)
        {
            offsets = new double[rows + 1];
            // For example, a height of 90 with 3 rows gives offsets 0, 30, 60 and 90.
            for (var r = 0; r <= rows; r++) offsets[r] = table.Height * r / rows;
        }
        var stroke = Escape(table.BorderColor);
        var strokeWidth = N(Mm(Math.Max(0, table.BorderThickness)));
        var hasBorder = table.BorderThickness > 0;

        // The surface fill is written first, then the outer frame, then the inner grid lines, then
        // the text on top.
        sb.AppendLine($@"  <rect x=""{N(Mm(table.X))}"" y=""{N(Mm(table.Y))}"" width=""{N(Mm(table.Width))}"" " +
                      $@"height=""{N(Mm(table.Height))}"" fill=""{BrushColor(table.SurfaceBrush)}"" " +
                      $@"fill-opacity=""{BrushOpacity(table.SurfaceBrush)}""/>");
        if (hasBorder)
            sb.AppendLine($@"  <rect x=""{N(Mm(table.X))}"" y=""{N(Mm(table.Y))}"" width=""{N(Mm(table.Width))}"" " +
                          $@"height=""{N(Mm(table.Height))}"" fill=""none"" stroke=""{stroke}"" " +
                          $@"stroke-width=""{strokeWidth}""/>");

        // 只画“共用边界”的网格线：两侧属于同一合并锚点时不可见，必须按合并状态判断而非整格跳过。
        for (var c = 1; c < columns; c++)
            for (var r = 0; r < rows; r++)
            {
                // Segments are written per cell, so a vertical line breaks wherever both
                // neighbours resolve to the same merge anchor object.
                if (ReferenceEquals(table.AnchorAt(r, c - 1), table.AnchorAt(r, c))) continue;
                var x = N(Mm(table.X + c * cellWidth));
                var y1 = N(Mm(table.Y + offsets[r]));
                var y2 = N(Mm(table.Y + offsets[r + 1]));
                sb.AppendLine($@"  <line x1=""{x}"" y1=""{y1}"" x2=""{x}"" y2=""{y2}"" stroke=""{stroke}"" stroke-width=""{strokeWidth}""/>");
            }
        for (var r = 1; r < rows; r++)
            for (var c = 0; c < columns; c++)
            {
                if (ReferenceEquals(table.AnchorAt(r - 1, c), table.AnchorAt(r, c))) continue;
                var y = N(Mm(table.Y + offsets[r]));
                var x1 = N(Mm(table.X + c * cellWidth));
                var x2 = N(Mm(table.X + (c + 1) * cellWidth));
                sb.AppendLine($@"  <line x1=""{x1}"" y1=""{y}"" x2=""{x2}"" y2=""{y}"" stroke=""{stroke}"" stroke-width=""{strokeWidth}""/>");
            }

        // Cell text is written in row-major order after all lines, so text is never covered by the
        // grid.
        for (var row = 0; row < rows; row++)
        for (var col = 0; col < columns; col++)
        {
            var cell = table.CellAt(row, col);
            if (cell is null || cell.IsCovered || string.IsNullOrEmpty(cell.RenderText)) continue;
            // The column span is not limited to the table width, while the row span below is
            // clamped.
            var width = cellWidth * Math.Max(1, cell.ColumnSpan);
            // For example, row 2 with RowSpan 3 in a 4-row table gives Clamp(5, 3, 4) = 4, so the
            // cell covers rows 2 to 3.
            var endRow = Math.Clamp(row + Math.Max(1, cell.RowSpan), row + 1, rows);
            var height = offsets[endRow] - offsets[row]; // 显式行高逐行不同：单元格高度取跨行偏移差
            // The alignment enums are cast to int and read with the same codes AppendTextIn uses
            // for text elements.
            AppendTextIn(sb, cell.RenderText, table.X + col * cellWidth, table.Y + offsets[row], width, height,
                cell.ResolvedFontSize, (int)cell.ResolvedTextAlignment, (int)cell.ResolvedTextVerticalAlignment,
                lineHeight: 1.2, Escape(table.Foreground), Escape(table.FontFamily), table.Bold, table.Italic);
        }
    }

    static void AppendRasterFallback(StringBuilder sb, ElementBase el, RenderTargetBitmap? page, double widthMm)
    {
        if (page is null) return;
        // 整页位图只渲染一次，这里按元素区域裁出来内嵌。
        var scale = FallbackDpi / ModelDpi;
        var source = new Rect(el.X * scale, el.Y * scale, Math.Max(1, el.Width * scale), Math.Max(1, el.Height * scale));
        // The source is clipped to the page; if less than one raster pixel remains in either
        // direction, nothing is drawn.
        if (source.X < 0 || source.Y < 0 || source.Right > page.PixelSize.Width || source.Bottom > page.PixelSize.Height)
        {
            var left = Math.Max(0, source.X);
            var top = Math.Max(0, source.Y);
            var right = Math.Min(page.PixelSize.Width, source.Right);
            var bottom = Math.Min(page.PixelSize.Height, source.Bottom);
            if (right - left < 1 || bottom - top < 1) return;
            source = new Rect(left, top, right - left, bottom - top);
        }
        var width = (int)Math.Ceiling(source.Width);
        var height = (int)Math.Ceiling(source.Height);

        // 把裁剪区域画进独立位图，输出为单张内嵌位图。
        var crop = new RenderTargetBitmap(new PixelSize(Math.Max(1, width), Math.Max(1, height)));
        using (var ctx = crop.CreateDrawingContext())
            ctx.DrawImage(page, source, new Rect(0, 0, width, height));

        using var ms = new MemoryStream();
        crop.Save(ms);
        crop.Dispose();
        var b64 = Convert.ToBase64String(ms.ToArray());
        // The position comes from the clipped source divided by scale, so a clipped icon is placed
        // where its visible part lies on paper.
        sb.AppendLine($@"  <image x=""{N(Mm(source.X / scale))}"" y=""{N(Mm(source.Y / scale))}"" width=""{N(Mm(source.Width / scale))}"" height=""{N(Mm(source.Height / scale))}"" preserveAspectRatio=""none"" xlink:href=""data:image/png;base64,{b64}""/>");
    }

    /// <summary>
    /// Only text elements carry a line height; a serial element always uses 1.2.
    /// </summary>
    internal static double LineHeightOf(ElementBase el)
        => el is TextElement t ? (t.LineHeight <= 0 ? 1.2 : t.LineHeight) : 1.2;

    /// <summary>
    /// Elements with no alignment property get 2, which AppendTextIn treats as end alignment.
    /// </summary>
    internal static int AlignmentOf(ElementBase el)
        => el is TextElement t ? (int)t.TextAlignment : el is SerialElement s ? (int)s.TextAlignment : 2;

    /// <summary>
    /// The default of 1 centres the text block vertically.
    /// </summary>
    internal static int VerticalOf(ElementBase el)
        => el is TextElement t ? (int)t.TextVerticalAlignment
         : el is SerialElement s ? (int)s.TextVerticalAlignment : 1;

    internal static bool IsBold(ElementBase el)
        => el is TextElement t ? t.Bold : el is SerialElement s && s.Bold;

    internal static bool IsItalic(ElementBase el)
        => el is TextElement t && t.Italic;

    /// <summary>
    /// A blank font family falls back to a CJK-capable font list ending in the generic sans-serif.
    /// </summary>
    internal static string FamilyOf(ElementBase el)
        => el switch
        {
            TextElement t when !string.IsNullOrWhiteSpace(t.FontFamily) => t.FontFamily,
            SerialElement s when !string.IsNullOrWhiteSpace(s.FontFamily) => s.FontFamily,
            _ => "Microsoft YaHei, Noto Sans CJK SC, sans-serif"
        };

    /// <summary>
    /// A text or serial element with a blank foreground falls through to the later arms, and any
    /// unmatched type gets the caller's fallback.
    /// </summary>
    internal static string ColorOf(ElementBase el, string fallback)
        => el switch
        {
            TextElement t when !string.IsNullOrWhiteSpace(t.Foreground) => t.Foreground,
            SerialElement s when !string.IsNullOrWhiteSpace(s.Foreground) => s.Foreground,
            ShapeElement s => s.Border,
            LineElement l => l.LineColor,
            BarcodeElement b => b.BarColor,
            _ => fallback
        };

    /// <summary>
    /// Alpha is dropped from the hex colour and carried by BrushOpacity instead; non-solid brushes
    /// give none.
    /// </summary>
    static string BrushColor(Avalonia.Media.IBrush brush)
        => brush is Avalonia.Media.ISolidColorBrush b
            ? $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}" : "none";

    /// <summary>
    /// The brush opacity is multiplied by the colour alpha; for example, alpha 128 at opacity 0.5
    /// gives 0.251.
    /// </summary>
    static string BrushOpacity(Avalonia.Media.IBrush brush)
        => brush is Avalonia.Media.ISolidColorBrush b ? N(b.Opacity * (b.Color.A / 255d)) : "0";

    /// <summary>
    /// A blank fill, or Transparent in any case, becomes none so that no paint is written.
    /// </summary>
    static string FillOf(string? fill)
        => string.IsNullOrWhiteSpace(fill) ||
           string.Equals(fill, "Transparent", StringComparison.OrdinalIgnoreCase)
            ? "none"
            : Escape(fill);

    /// <summary>
    /// The ampersand is replaced first so that the entities added afterwards are not escaped a
    /// second time; for example, a&lt;b becomes a&amp;lt;b.
    /// </summary>
    static string Escape(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
            .Replace("\"", "&quot;").Replace("'", "&apos;");
}
