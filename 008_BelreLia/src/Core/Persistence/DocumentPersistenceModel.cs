/*
 * Plain data holders for persisted document settings: a keyed serial-number configuration, a
 * border definition, and table cells with rich text split into styled spans. The classes have no
 * behaviour of their own; they only carry values, and property initializers supply the defaults
 * that an object keeps when nothing else is assigned.
 */
using System.Collections.Generic;

namespace BelreLia.Core.Persistence;

/// <summary>全局序列配置，key 区分用途。</summary>
public sealed class SerialConfigDto
{
    public string Key { get; set; } = "default";
    /// <summary>
    /// Start is stored as a string while Step is a long; a fresh instance starts at "1" and steps
    /// by 1.
    /// </summary>
    public string Start { get; set; } = "1";
    public long Step { get; set; } = 1;
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    /// <summary>
    /// A new instance has MinWidth 6, PadChar "0", Radix 10 and Loop off with LoopMax 999999.
    /// </summary>
    public int MinWidth { get; set; } = 6;
    public string PadChar { get; set; } = "0";
    public int Radix { get; set; } = 10;
    public bool Ascending { get; set; } = true;
    public bool Loop { get; set; } = false;
    public long LoopMax { get; set; } = 999999;

    public SerialConfigDto() { }
}

/// <summary>
/// 边框定义：边距、线宽、线条样式、框角圆角与填充。
/// </summary>
public sealed class BorderDto
{
    public int Type { get; set; }
    public double MarginTop { get; set; }
    public double MarginLeft { get; set; }
    public double MarginBottom { get; set; }
    public double MarginRight { get; set; }
    /// <summary>
    /// Thickness defaults to 1.0, while each per-side thickness stays null until it is assigned.
    /// </summary>
    public double Thickness { get; set; } = 1.0;
    public double? ThicknessTop { get; set; }
    public double? ThicknessBottom { get; set; }
    public double? ThicknessLeft { get; set; }
    public double? ThicknessRight { get; set; }
    public string? LineColor { get; set; }
    public double LineTransparency { get; set; }
    public int DashKind { get; set; }
    public int CompoundKind { get; set; }
    public int JoinKind { get; set; }
    public int CornerKind { get; set; }
    public double CornerTopLeft { get; set; }
    public double CornerTopRight { get; set; }
    public double CornerBottomLeft { get; set; }
    public double CornerBottomRight { get; set; }
    public double CornerSize { get; set; }
    public int CornerScope { get; set; }
    public bool FillEnabled { get; set; }
    public string? FillColor { get; set; }
    public double FillTransparency { get; set; }
}

/// <summary>单元格富文本（正文、样式范围、合并与默认文字属性）。</summary>
public sealed class TableCellDto
{
    public string Text { get; set; } = "";
    public List<TextSpanDto>? Spans { get; set; }
    public bool IsCovered { get; set; }      // 被合并单元格覆盖
    /// <summary>
    /// A fresh cell spans one row and one column.
    /// </summary>
    public int RowSpan { get; set; } = 1;
    public int ColumnSpan { get; set; } = 1;
    /// <summary>
    /// The nullable style properties stay null until set, so an unset value can be told apart from
    /// an explicit false or zero.
    /// </summary>
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public string? Foreground { get; set; }
    public int? TextAlignment { get; set; }
    public int? TextVerticalAlignment { get; set; }
}

/// <summary>文字样式范围。</summary>
public sealed class TextSpanDto
{
    /// <summary>
    /// Start and Length are plain ints, and nothing here checks them against the owning cell's
    /// Text.
    /// </summary>
    public int Start { get; set; }
    public int Length { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public string? Foreground { get; set; }
}
