namespace BelreLia.Core.Icons;

/// <summary>
/// 图标库中的一个静态符号：ID、分类、显示名、按顺序绘制的图层，以及可选备注。
/// </summary>
public sealed record IconSymbol(
    string Id, IconCategory Category, string Name,
    IReadOnlyList<IconLayer> Layers, string? Note = null);
