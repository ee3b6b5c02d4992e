using Avalonia.Media;

namespace BelreLia.Core.Geometry;

/// <summary>
/// 富文本下划线装饰统一实现。
/// </summary>
public static class TextDecorationStyles
{
    /// <summary>
    /// 下划线相对字号的下偏移比例*0.12 em；经 <see cref="SafeOffset"/>
    /// 按行高封顶后使用，避免叠入下一行文字。
    /// </summary>
    public const double UnderlineOffsetEm = 0.12;

    /// <summary>
    /// 下划线下偏移取「字号比例」与「行间距安全值」的较小者，确保
    /// 下划线在行距不足时仍落在本行内：安全值为行高超出字号部分的四分之一。
    /// </summary>
    /// <param name="fontSize">当前字号（绘制/排版用的未换算值）。</param>
    /// <param name="lineHeight">当前行高，未指定或非正时只用比例值。</param>
    /// <returns>可直接写入 <see cref="TextDecoration.StrokeOffset"/> 的偏移量。</returns>
    public static double SafeOffset(double fontSize, double? lineHeight)
    {
        // At font size 20 this gives 2.4 px.
        var byRatio = fontSize * UnderlineOffsetEm;
        // NaN fails every comparison, so it is tested on its own. Without a usable line height,
        // only the ratio applies.
        if (lineHeight is not { } lh || lh <= 0 || double.IsNaN(lh))
            return byRatio;

        // A line height of 24 at size 20 leaves 4 px, and a quarter of that is 1, so min(2.4, 1)
        // yields 1. A line height at or below the font size yields 0.
        var availableBelow = Math.Max(0, lh - fontSize) * 0.25;
        return Math.Min(byRatio, availableBelow);
    }

    /// <summary>
    /// 构造富文本统一使用的下划线装饰实例。
    /// </summary>
    /// <param name="fontSize">当前字号，用于按行高计算下偏移。</param>
    /// <param name="stroke">线条画刷，为空时由控件前景色承接。</param>
    /// <param name="lineHeight">当前字号对应的行高。</param>
    /// <returns>单项下划线装饰。</returns>
    public static TextDecoration CreateUnderline(
        double fontSize,
        IBrush? stroke = null,
        double? lineHeight = null) =>
        new()
        {
            Location = TextDecorationLocation.Underline,
            Stroke = stroke,
            StrokeOffset = SafeOffset(fontSize, lineHeight),
            StrokeOffsetUnit = TextDecorationUnit.Pixel,
        };

    /// <summary>
    /// 构造包含一项统一规格的局部/段内下划线集合。
    /// </summary>
    /// <param name="fontSize">当前字号，用于按行高计算下偏移。</param>
    /// <param name="stroke">线条画刷，为空时由控件前景色承接。</param>
    /// <param name="lineHeight">当前字号对应的行高。</param>
    /// <returns>可写入段级或局部 Inlines 的集合。</returns>
    public static TextDecorationCollection CreateUnderlines(
        double fontSize,
        IBrush? stroke = null,
        double? lineHeight = null)
    {
        // A new collection is built on every call, so callers never share one instance.
        var decorations = new TextDecorationCollection();
        decorations.Add(CreateUnderline(fontSize, stroke, lineHeight));
        return decorations;
    }
}
