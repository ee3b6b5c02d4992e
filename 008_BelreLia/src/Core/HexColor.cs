/*
 * Converts between Avalonia Color values and two text forms. The display form puts alpha last
 * (#RRGGBBAA) and is read back by TryParseInput. The model form puts alpha first (#AARRGGBB) and
 * is read back through Color.Parse in ParseModel. Fully opaque colours use plain #RRGGBB in both
 * forms, so the byte order only matters when alpha is below 255.
 */
using System;
using Avalonia.Media;

namespace BelreLia.Core;

public static class HexColor
{
    /// <summary>色值 → 界面展示文本。不透明 → #RRGGBB；含 Alpha → #RRGGBBAA（Alpha 后置，前端惯例）。</summary>
    public static string ToDisplay(Color color) =>
        color.A == 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}";

    /// <summary>色值 → 模型/条码库存储（#ARGB 或 #RRGGBB）。</summary>
    public static string ToModel(Color color) =>
        color.A == 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>用户输入 → 色值；容忍 '#'、大小写，8 位按 #RRGGBBAA（Alpha 后置）解析，其余交给 Color.Parse。</summary>
    public static bool TryParseInput(string? text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim().TrimStart('#');
        if (s.Length == 8 && IsHexDigits(s))
        {
            // Bytes are read in RRGGBBAA order, matching ToDisplay: "FF000080" gives red FF, green
            // 00, blue 00 and alpha 80.
            color = Color.FromArgb(HexByte(s, 6), HexByte(s, 0), HexByte(s, 2), HexByte(s, 4));
            return true;
        }
        // Other lengths, and eight-character strings that are not all hex digits, go to
        // Color.Parse with the '#' put back.
        try { color = Color.Parse("#" + s); return true; }
        catch { return false; }
    }

    /// <summary>模型端(#ARGB 优先,兼容 #RRGGBB)→ 色值;解析失败回退 fallback(默认 transparent)。</summary>
    public static Color ParseModel(string? hex, Color fallback = default)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try { return Color.Parse(hex!.Trim()); }
        catch { return fallback; }
    }

    static bool IsHexDigits(string s)
    {
        if (s.Length == 0) return false;
        foreach (var c in s)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    static byte HexByte(string s, int start) => Convert.ToByte(s.Substring(start, 2), 16);
}
