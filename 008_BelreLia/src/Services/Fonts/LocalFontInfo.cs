/*
 * List entry for an installed font; DisplayText shows "Family · Style", or only the family when
 * the style is empty.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace BelreLia.Services.Fonts;

//
// 本机已安装字体的列表项，供字体组合框选择。
//
public sealed record LocalFontInfo(string Key, string FamilyName, string? Style)
{
    public string DisplayText => string.IsNullOrEmpty(Style) ? FamilyName : $"{FamilyName} · {Style}";
}
