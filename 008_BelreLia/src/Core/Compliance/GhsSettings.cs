using BelreLia.Models;

namespace BelreLia.Core.Compliance;

/// <summary>
/// GHS 化学品危险性分类与标签设置。
///
/// 字段保持为简单的字符串编码（H-code/P-code 等）。
/// </summary>
public sealed class GhsSettings
{
    /// <summary>容量（升）。</summary>
    public double VolumeLiters { get; set; } = 1.0;

    /// <summary>信号词：<c>Danger</c> / <c>Warning</c> / <c>None</c>。</summary>
    public string SignalWord { get; set; } = "None";

    /// <summary>危险性说明（H-code，如 H225、H314、H318）。</summary>
    public List<string> HCodes { get; } = new();

    /// <summary>操作防范说明（P-code，如 P210、P263、P280）。</summary>
    public List<string> PCodes { get; } = new();

    /// <summary>危险性标志的编码集合（GHS01…GHS09）。</summary>
    public HashSet<string> Pictograms { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>是否要求 24 小时应急电话。</summary>
    public bool RequireEmergencyPhone { get; set; } = true;
}

/// <summary>
/// UDI 唯一医疗器械标识设置。
/// </summary>
public sealed class UdiSettings
{
    /// <summary>
    /// UDI 数据（应用标识符 → 值）。
    /// 常见 AI：01 = GTIN-14，10 = 批号，17 = 有效期（YYMMDD），21 = 序列号。
    /// </summary>
    public List<(string Ai, string Value)> Data { get; } = new();

    /// <summary>是否要求人类可读信息（HRI）字符。</summary>
    public bool RequireHri { get; set; } = true;

    /// <summary>是否要求数据矩阵码。</summary>
    public bool RequireDataMatrix { get; set; } = true;
}

/// <summary>
/// GMP 合规性校验的附加条件。
/// </summary>
public sealed class GmpSettings
{
    /// <summary>模板是否已锁定。</summary>
    public bool IsTemplateSealed { get; set; }
}

/// <summary>
/// 合规校验上下文：把校验规则与标签对象模型、渲染环境解耦。
/// </summary>
public sealed class ComplianceContext
{
    /// <summary>标签宽度（毫米）。</summary>
    public double WidthMm { get; init; }

    /// <summary>标签高度（毫米）。</summary>
    public double HeightMm { get; init; }

    /// <summary>全部渲染元素。</summary>
    public IReadOnlyList<ElementBase> Elements { get; init; } = Array.Empty<ElementBase>();

    /// <summary>
    /// Each settings object defaults to a fresh instance, so a context built without it still has a
    /// non-null value to read. By default GHS has signal word None and requires an emergency phone.
    /// </summary>
    public GhsSettings Ghs { get; init; } = new();

    /// <summary>
    /// By default both human-readable text and a data matrix are required.
    /// </summary>
    public UdiSettings Udi { get; init; } = new();

    /// <summary>
    /// By default the template counts as not sealed.
    /// </summary>
    public GmpSettings Gmp { get; init; } = new();
}
