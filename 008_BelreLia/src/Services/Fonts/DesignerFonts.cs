/*
 * Holds the app-wide font name list and the registration state for designer fonts. FontFamilyNames
 * starts with the built-in names. It gains prefixed names from remote listing and registration,
 * and local family names from preferences. PendingRemoteNames and RegisteredNames record which
 * prefixed names still need a download and which are loaded. The designer collection must be in
 * the font manager before any font is registered; Register and RegisterLocal ensure this
 * themselves. The static state has no locks, and DesignerFontService changes it through the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BelreLia.Core.Geometry;
using BelreLia.Core.Preferences;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace BelreLia.Services.Fonts;

public static class DesignerFonts
{
    /// <summary>
    /// The collection key followed by '#', so a name like fonts:designer#Foo resolves to a family
    /// inside the designer collection.
    /// </summary>
    public const string Prefix = "fonts:designer#";
    private const string LocalFamiliesKey = "font.local.families";

    /// <summary>
    /// The browser build seeds a different built-in set from the desktop build.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltInFontNames = OperatingSystem.IsBrowser()
        ? new List<string>
        {
            "宋体",
            "思源宋体",
            "黑体",
            "思源黑体",
            "Consolas",
            "JetBrains Mono",
        }
        : new List<string>
        {
            "宋体",
            "微软雅黑",
            "Arial",
            "Consolas",
            "黑体",
            "Segoe UI",
        };

    public static ObservableCollection<string> FontFamilyNames { get; } = Seed();

    private static ObservableCollection<string> Seed()
    {
        var collection = new ObservableCollection<string>();
        foreach (var name in BuiltInFontNames)
            collection.Add(name);
        return collection;
    }

    /// <summary>
    /// Prefixed names listed from the server but not yet downloaded, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> PendingRemoteNames = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> RegisteredNames = new(StringComparer.OrdinalIgnoreCase);

    //
    // 服务端要求会员等级时字体库被锁住。
    //
    public static bool FontLibraryLocked { get; set; }

    private static DesignerFontCollection? _collection;

    //
    // 把品牌集合登记进全局字体管理器，然后才能生成 Typeface。
    //
    public static void EnsureCollectionRegistered()
    {
        // The collection is created and added at most once; later calls return here.
        if (_collection is not null) return;
        _collection = new DesignerFontCollection();
        FontManager.Current.AddFontCollection(_collection);
    }

    internal static void LogFailure(string text)
    {
        Console.Error.WriteLine("[DesignerFonts] " + text);
    }

    public static string ToFontFamilyName(string familyName)
        => Prefix + familyName;

    public static bool IsRemotePending(string fontName)
        => PendingRemoteNames.Contains(fontName);

    public static bool IsRegistered(string fontName)
        => RegisteredNames.Contains(fontName);

    // 加入字体名列表并标记为待下载；实际下载延后到首次使用。
    public static void AddRemoteName(string familyName)
    {
        var name = ToFontFamilyName(familyName);
        // An already-registered name is listed but not marked pending, so a refresh does not
        // schedule a second download.
        if (!FontFamilyNames.Contains(name))
            FontFamilyNames.Add(name);
        if (!RegisteredNames.Contains(name))
            PendingRemoteNames.Add(name);
    }

    // 移除所有待下载的远端字体名。
    public static void RemovePendingRemoteNames()
    {
        // Loops over a copy because the set changes inside the loop; registered names are not in
        // the set, so they stay listed.
        foreach (var name in new List<string>(PendingRemoteNames))
        {
            PendingRemoteNames.Remove(name);
            FontFamilyNames.Remove(name);
        }
    }

    //
    // 加到字体管理器并登记字体名。
    //
    public static bool Register(string familyName, byte[] content)
    {
        EnsureCollectionRegistered();
        // A parse failure leaves the list and both sets unchanged.
        if (!_collection!.Add(content))
        {
            LogFailure($"register failed: {familyName} ({content.Length} bytes)");
            return false;
        }

        var name = ToFontFamilyName(familyName);
        if (!FontFamilyNames.Contains(name))
            FontFamilyNames.Add(name);
        // Marking the name registered and clearing its pending mark makes EnsureLoadedAsync treat
        // it as loaded from now on.
        RegisteredNames.Add(name);
        PendingRemoteNames.Remove(name);
        SyntheticItalic.ClearCache();
        return true;
    }

    //
    // 本地导入：登记失败且字体名不在列表中时返回 null，不写列表。
    // 解析不出真名时用原始家族名。
    //
    public static string? RegisterLocal(string familyHint, byte[] content)
    {
        EnsureCollectionRegistered();
        var ok = _collection!.Add(content, out var parsed);
        // The parsed family wins, and the hint is used only when parsing fails.
        var family = ok ? parsed! : familyHint;
        if (string.IsNullOrWhiteSpace(family))
        {
            LogFailure($"register local font failed: {familyHint} ({content.Length} bytes)");
            return null;
        }
        var name = ToFontFamilyName(family);
        // After a parse failure the hint name is accepted only if it is already listed; otherwise
        // nothing is written.
        if (!ok && !FontFamilyNames.Contains(name))
        {
            LogFailure($"register local font failed: {familyHint} ({content.Length} bytes)");
            return null;
        }
        if (!FontFamilyNames.Contains(name))
            FontFamilyNames.Add(name);
        RegisteredNames.Add(name);
        PendingRemoteNames.Remove(name);
        SyntheticItalic.ClearCache();
        return name;
    }

    //
    // 把本地导入的字体家族加入列表并写入偏好存储。
    //
    public static void AddLocalFamily(string family)
    {
        if (string.IsNullOrWhiteSpace(family)) return;
        // The family is listed as given, without the prefix, and is persisted at most once,
        // ignoring case.
        if (!FontFamilyNames.Contains(family))
            FontFamilyNames.Add(family);

        var existing = DesignerPreferenceStore.GetStringList(LocalFamiliesKey).ToList();
        if (existing.Any(x => string.Equals(x, family, StringComparison.OrdinalIgnoreCase))) return;
        existing.Add(family);
        DesignerPreferenceStore.Set(LocalFamiliesKey, existing);
    }

    //
    // 从偏好存储读回本地导入的字体家族名。
    //
    public static void LoadPersistedLocalFamilies()
    {
        foreach (var name in DesignerPreferenceStore.GetStringList(LocalFamiliesKey))
        {
            // Blank names and names already listed are skipped.
            if (!string.IsNullOrWhiteSpace(name) && !FontFamilyNames.Contains(name))
                FontFamilyNames.Add(name);
        }
    }
}
