namespace BelreLia.Core.Compliance;

/// <summary>
/// H codes fall into three kinds and P codes into four; the kind comes from the code's first
/// digit.
/// </summary>
public enum GhsStatementKind
{
    /// <summary>H — 危险性说明</summary>
    Hazard,

    /// <summary>P — 防范说明（预防 / 事故响应 / 安全储存 / 废弃处置）</summary>
    Precaution,

    /// <summary>H2xx 物理危险</summary>
    Physical,

    /// <summary>H3xx 健康危害</summary>
    Health,

    /// <summary>H4xx 环境危害</summary>
    Environmental,

    /// <summary>P2xx 预防</summary>
    Prevent,

    /// <summary>P3xx 事故响应</summary>
    Respond,

    /// <summary>P4xx 安全储存</summary>
    Store,

    /// <summary>P5xx 废弃处置</summary>
    Dispose,

    Unknown,
}

/// <summary>
/// 一条 GHS 申明的机读码（<see cref="Code"/>）+ 标准原文中文（<see cref="TextZh"/>）+
/// 适用象形图（<see cref="Pictogram"/>）。
/// </summary>
public sealed record GhsStatement(
    string Code,
    GhsStatementKind Kind,
    string TextZh,
    string? Pictogram = null,
    bool Curated = true);
