namespace BelreLia.Core.Icons;

/// <summary>
/// 图层的绘制方式：描边（按元素线宽画轮廓）或填充（用图标颜色实心涂满）。
/// 同一符号的两类图层分别合成两块几何，见 <see cref="IconGeometry.ForSymbol"/>。
/// </summary>
public enum IconLayerStyle
{
    /// <summary>描边：路径只画轮廓，线宽取自 <see cref="IconGeometry.StrokeThickness"/>。</summary>
    Stroke,

    /// <summary>填充：实心路径与文本徽章，画在描边层之上。</summary>
    Fill,
}
