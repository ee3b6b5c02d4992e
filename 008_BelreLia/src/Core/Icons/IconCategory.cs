namespace BelreLia.Core.Icons;

/// <summary>
/// 内置图标的分类。枚举顺序即图标面板里分类标签的排列顺序；
/// 显示名见 <see cref="IconLibrary.CategoryName"/>。
/// </summary>
public enum IconCategory
{
    /// <summary>洗涤护理（水洗、漂白、干燥、熨烫、干洗）。</summary>
    Laundry,

    /// <summary>安全标志（警告、禁止、提示）。</summary>
    Safety,

    /// <summary>包装储运（朝上、易碎、防雨、堆码）。</summary>
    Handling,

    /// <summary>电气符号（接地、交直流、电池）。</summary>
    Electrical,
}
