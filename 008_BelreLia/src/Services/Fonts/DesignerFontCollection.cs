/*
 * Wraps Avalonia's FontCollectionBase as a font collection keyed fonts:designer that takes fonts
 * as raw bytes. Add parses the bytes into a glyph typeface and reports the parsed family name.
 */
using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace BelreLia.Services.Fonts;

//
// 品牌自定义字体加载到本集合，key 见 DesignerFonts.Prefix。
//
public sealed class DesignerFontCollection : FontCollectionBase
{
    public static readonly Uri CollectionKey = new("fonts:designer", UriKind.Absolute);

    public override Uri Key => CollectionKey;

    //
    // 从原始字节加载并登记一款字体。
    //
    public bool Add(byte[] data)
        => Add(data, out _);

    //
    // 从字节登记字体，同时回报所配属字体名；若内容无法解析，回传 false 及 null。
    //
    public bool Add(byte[] data, out string? familyName)
    {
        familyName = null;
        // Null or empty bytes fail before any parsing, and any exception thrown while parsing also
        // becomes false.
        if (data is null || data.Length == 0) return false;
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            if (!TryAddGlyphTypeface(stream, out var typeface))
                return false;

            familyName = typeface.FamilyName;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
