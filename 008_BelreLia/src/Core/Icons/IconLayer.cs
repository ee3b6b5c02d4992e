namespace BelreLia.Core.Icons;

/// <summary>
/// 向量图形里的一块图层：路径（描边或填充）或文本徽章。
/// </summary>
/// <param name="FontSize">字号（viewBox-50 单位）。</param>
/// <param name="TextX">文本 X 坐标。</param>
/// <param name="Bold">粗体（默认粗体）。</param>
public sealed record IconLayer(
    IconLayerStyle Style,
    string? Path = null, string? Text = null,
    double FontSize = 28, double TextX = 50, double TextY = 50,
    bool Bold = true)
{
    /// <summary>描边路径的快捷构造。</summary>
    public static IconLayer Line(string path) => new(IconLayerStyle.Stroke, path);

    /// <summary>填充实心路径的快捷构造（箭头/边界/斜杠等黑色 fill 附件）。</summary>
    public static IconLayer Solid(string path) => new(IconLayerStyle.Fill, path);

    /// <summary>文本徽章的快捷构造（填充样式）。</summary>
    public static IconLayer Label(string text, double size, double x = 50, double y = 50, bool bold = true) =>
        new(IconLayerStyle.Fill, null, text, size, x, y, bold);
}
