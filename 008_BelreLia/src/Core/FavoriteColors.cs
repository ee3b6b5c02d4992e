/*
 * Keeps a most-recent-first list of up to ten opaque colours as uppercase #RRGGBB strings, in
 * static state shared across the process. Each mutation normalizes its input through Normalize,
 * updates the list, raises Changed and then writes the whole list to DesignerPreferenceStore under
 * PreferenceKey. Restore is the load path that seeds the list from a saved array.
 */
using System.Collections.Generic;
using System.Linq;
using BelreLia.Core.Preferences;

namespace BelreLia.Core;

/// <summary>偏好色库（设计器级持久化，最多 10 项，存 #RRGGBB）。
/// 编辑器色值控件的"偏好色"弹窗读写此库。无并发撞写（设计器自用）。</summary>
public static class FavoriteColors
{
    public const int MaxItems = 10;
    public const string PreferenceKey = "favoriteColors";

    private static readonly List<string> Items = new();

    /// <summary>库变化（Add/Remove/Clear/Restore）时通知订阅者；所有修改入口触发。</summary>
    public static event System.Action? Changed;

    public static IReadOnlyList<string> All => Items;

    /// <summary>加入/置顶 hex（去重、trim 到 10）。</summary>
    public static void Add(string hex)
    {
        var norm = Normalize(hex);
        if (norm == null) return;
        // Removing any existing copy before inserting at index 0 moves a repeated colour to the
        // front instead of duplicating it. With ten items and "#ABCDEF" already fifth, the count
        // stays ten. A new colour makes eleven, and the loop then drops the oldest (last) entry.
        Items.RemoveAll(x => string.Equals(x, norm, System.StringComparison.OrdinalIgnoreCase));
        Items.Insert(0, norm);
        while (Items.Count > MaxItems) Items.RemoveAt(Items.Count - 1);
        // Changed fires before Persist, so listeners see the new list even when the write fails.
        Changed?.Invoke();
        Persist();
    }

    /// <summary>移除 hex（与 Normalize 后比较，故大小写不敏感）。</summary>
    public static void Remove(string hex)
    {
        var norm = Normalize(hex);
        if (norm == null) return;
        if (Items.RemoveAll(x => string.Equals(x, norm, System.StringComparison.OrdinalIgnoreCase)) > 0)
        { Changed?.Invoke(); Persist(); }
    }

    /// <summary>从偏好载入（重置库；忽略非法 hex；最多取前 10 项）。库真有变化（≠当前）才广播。</summary>
    public static void Restore(IReadOnlyList<string>? saved)
    {
        // Invalid entries are dropped before Distinct and Take, so ten valid distinct colours are
        // still kept when bad or repeated entries come before them in the saved array.
        var norm = (saved ?? System.Array.Empty<string>())
            .Select(Normalize).Where(x => x != null).Select(x => x!)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).Take(MaxItems).ToList();
        if (norm.SequenceEqual(Items, System.StringComparer.OrdinalIgnoreCase)) return;   // 无变化：不广播、不重建
        Items.Clear();
        Items.AddRange(norm);
        Changed?.Invoke();
        // Persisting here writes the normalized list back, replacing a saved array that held
        // invalid, duplicate or excess entries.
        Persist();
    }

    public static void Clear()
    {
        if (Items.Count == 0) return;
        Items.Clear();
        Changed?.Invoke();
        Persist();
    }

    static void Persist()
    {
        // 落盘失败不阻塞库本身工作（弹窗内 ＋/✕ 仍按预期）；偏好仅下次启动时恢复
        try { DesignerPreferenceStore.Set(PreferenceKey, Items.ToArray()); }
        catch (System.Exception) { /* 会话中仍可用；目录建不成/无权限等情况下次启动偏好回退 */ }
    }

    /// <summary>规范化为大写 #RRGGBB（Alpha 丢弃，方便 Add/Remove 用相同键）；非法返回 null。</summary>
    static string? Normalize(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var h = hex.Trim();
        try
        {
            var c = Avalonia.Media.Color.Parse(h);
            // X2 gives uppercase two-digit hex and alpha is left out, so "#ff8000" becomes
            // "#FF8000" and colours that differ only in alpha share one entry.
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch { return null; }
    }
}
