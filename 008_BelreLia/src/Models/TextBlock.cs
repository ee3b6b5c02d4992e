/*
 * Rich text style data with no UI framework types. TextSegment is an immutable run with every
 * style resolved, and TextStyleSpan is a mutable override whose style properties may each be null.
 */
namespace BelreLia.Models;

/// <summary>
/// 与具体 UI 框架无关的富文本样式连续片段。
/// </summary>
public readonly record struct TextSegment(
    int Start,
    int Length,
    bool Bold,
    bool Italic,
    bool Underline,
    string FontFamily,
    double FontSize,
    string Foreground)
{
    /// <summary>
    /// End is exclusive: Start 4 and Length 3 give End 7, so the run covers indices 4 to 6.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>RichTextEditor 文本选区的富文本样式覆盖片段</summary>
public sealed class TextStyleSpan(int start, int length)
{
    /// <summary>起始字符索引（含）</summary>
    public int Start { get; set; } = start;

    /// <summary>覆盖长度（字符数）</summary>
    public int Length { get; set; } = length;

    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public string? Foreground { get; set; }

    /// <summary>结束字符索引（不含）</summary>
    public int End => Start + Length;

    public TextStyleSpan Clone() => new(Start, Length)
    {
        Bold = Bold,
        Italic = Italic,
        Underline = Underline,
        FontFamily = FontFamily,
        FontSize = FontSize,
        Foreground = Foreground
    };

    /// <summary>
    /// Compares only the style properties, not Start or Length, so spans at different positions can
    /// match. Null equals null, and a null other throws.
    /// </summary>
    public bool SameStyle(TextStyleSpan other)
        => Bold == other.Bold
           && Italic == other.Italic
           && Underline == other.Underline
           && string.Equals(FontFamily, other.FontFamily)
           && FontSize == other.FontSize
           && string.Equals(Foreground, other.Foreground);
}
