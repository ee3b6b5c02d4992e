using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace BelreLia.Core.Icons;

/// <summary>
/// 把符号的图层合成为可绘制的几何，并换算描边线宽。
/// 输出坐标为 100×100 的绘制框：画布（IconScaleX/Y）与导出器再把它拉伸到元素的宽高。
/// 图层坐标（路径、文本位置、字号）都是 viewBox 0-50 的设计格，这里统一放大 2 倍。
/// </summary>
public static class IconGeometry
{
    /// <summary>Side of the drawing box the returned geometry lives in.</summary>
    private const double BoxSize = 100;

    /// <summary>Side of the design grid that <see cref="IconPath"/> and the symbol table use.</summary>
    private const double GridSize = 50;

    /// <summary>Grid → box factor: grid (25,25) lands on box (50,50).</summary>
    private const double GridToBox = BoxSize / GridSize;

    /// <summary>
    /// Stroke width in box units when the element sets no line weight: 2 grid units, i.e. 4 % of
    /// the icon's size, so a 40-unit icon draws 1.6-unit lines.
    /// </summary>
    private const double DefaultStroke = 4;

    /// <summary>
    /// Limits for an explicit line weight, in box units. Below the minimum the outline vanishes;
    /// above the maximum the strokes merge and the picture is lost.
    /// </summary>
    private const double MinStroke = 0.5;
    private const double MaxStroke = 20;

    /// <summary>
    /// 合成某一类图层的几何（100×100 绘制框）。符号为 null 时返回 null；
    /// 符号没有该类图层时返回空几何（非 null，范围为空）。
    /// 描边类只含路径；填充类含实心路径与文本徽章。
    /// </summary>
    [return: NotNullIfNotNull(nameof(symbol))]
    public static Avalonia.Media.Geometry? ForSymbol(IconSymbol? symbol, IconLayerStyle style)
    {
        if (symbol is null)
        {
            return null;
        }

        // A fresh geometry per call: these objects belong to the thread that made them, and the
        // exporters may run off the UI thread, so nothing is cached or shared between callers.
        // Non-zero keeps the counters of glyphs such as "0" and "4" open and never punches holes
        // where a glyph's own contours overlap. Solid layers of one symbol should not overlap
        // each other: two shapes wound in opposite directions would cancel where they meet.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };

        // Every path of the style goes into one parsed geometry. Each builder output starts with
        // its own M, so joining them with spaces keeps the figures apart; empty paths (e.g. a
        // Poly with too few points) are dropped rather than parsed.
        var pathData = string.Join(" ", symbol.Layers
            .Where(l => l.Style == style && !string.IsNullOrWhiteSpace(l.Path))
            .Select(l => l.Path));
        if (pathData.Length > 0)
        {
            var paths = Avalonia.Media.Geometry.Parse(pathData);
            paths.Transform = new MatrixTransform(Matrix.CreateScale(GridToBox, GridToBox));
            group.Children.Add(paths);
        }

        // Text badges from IconLayer.Label are fill layers. The style is still checked rather than
        // assumed, so a hand-built stroke text layer comes out as outlined glyphs in the stroke
        // pass instead of solid ones in the fill pass.
        foreach (var layer in symbol.Layers)
        {
            if (layer.Style != style || string.IsNullOrWhiteSpace(layer.Text))
            {
                continue;
            }
            var text = BuildText(layer);
            if (text is not null)
            {
                group.Children.Add(text);
            }
        }

        return group;
    }

    /// <summary>
    /// 元素线宽 → 绘制框内的描边宽度（绘制框随后按 宽/100、高/100 拉伸）。
    /// lineWeight 与元素宽高同单位；≤0 或非数值表示「默认线宽」（图标尺寸的 4%）。
    /// </summary>
    public static double StrokeThickness(double lineWeight, double width, double height)
    {
        if (!double.IsFinite(lineWeight) || lineWeight <= 0)
        {
            return DefaultStroke;
        }
        // A box unit is width/100 wide and height/100 high. When the two differ, the geometric
        // mean is used, so a 40×40 icon with weight 2 gets 5 box units and a 160×10 icon (mean
        // 40) gets the same. Without a usable size there is nothing to convert against.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            return DefaultStroke;
        }
        var unit = Math.Sqrt(width * height) / BoxSize;
        return Math.Clamp(lineWeight / unit, MinStroke, MaxStroke);
    }

    /// <summary>
    /// Lays out a text badge in the app's default font and centres its ink (not its line box) on
    /// the layer's (TextX, TextY), so digits sit in the middle whatever the font's ascent and
    /// descent. Returns null when the font yields no outline.
    /// </summary>
    private static Avalonia.Media.Geometry? BuildText(IconLayer layer)
    {
        var size = layer.FontSize * GridToBox;
        if (!double.IsFinite(size) || size <= 0)
        {
            return null;
        }
        var typeface = new Typeface(FontFamily.Default, FontStyle.Normal,
            layer.Bold ? FontWeight.Bold : FontWeight.Normal);
        // The invariant culture keeps layout independent of the user's locale; badges are short
        // Latin texts such as "40" or "Cl". The brush only has to be non-null: text laid out
        // without a foreground yields no outline at all. The colour itself is never used, since
        // the caller paints the geometry with the icon colour.
        var formatted = new FormattedText(layer.Text!, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, size, Brushes.Black);

        // Measured once at the origin, then built again at the origin that moves the ink's centre
        // onto the target point.
        var probe = formatted.BuildGeometry(default);
        if (probe is null || (probe.Bounds.Width <= 0 && probe.Bounds.Height <= 0))
        {
            return null;
        }
        var center = probe.Bounds.Center;
        var origin = new Point(layer.TextX * GridToBox - center.X, layer.TextY * GridToBox - center.Y);
        return formatted.BuildGeometry(origin);
    }
}
