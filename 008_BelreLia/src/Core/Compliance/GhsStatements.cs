namespace BelreLia.Core.Compliance;

/// <summary>
/// One Precaution value covers all four P categories. The category comes from the code's first
/// digit.
/// </summary>
public enum GhsStatementKind
{
    /// <summary>H — 危险性说明</summary>
    Hazard,

    /// <summary>P — 防范说明（预防 / 事故响应 / 安全储存 / 废弃处置）</summary>
    Precaution,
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
