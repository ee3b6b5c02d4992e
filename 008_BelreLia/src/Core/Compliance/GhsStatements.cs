/*
 * Keeps a case-insensitive table of H and P statements keyed by normalized code, each with a kind,
 * Chinese text, a pictogram and a flag. Around that table it offers lookup, classification and
 * ranking helpers. Normalize is the common entry: Find, KindOf and LoadFromJson all pass codes
 * through it before touching the table. KindOf prefers the stored kind and falls back to the
 * code's prefix, and SortOrder turns kinds into ranks 1–4 that ComplianceChecker uses for its
 * ordering rule. LoadFromJson writes into the same static table, so later lookups see loaded
 * entries.
 */
using System.Text.Json;

namespace BelreLia.Core.Compliance;

/// <summary>
/// 编码表：每条 H/P 语句的种类、中文译文与图标。
/// 未登记的语句按前缀推断种类。
/// </summary>
public static class GhsStatements
{
    /// <summary>内置的常用语句。</summary>
    private static readonly Dictionary<string, GhsStatement> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["H225"] = new("H225", GhsStatementKind.Physical, "高度易燃液体和蒸气", "GHS02", true),
        ["H226"] = new("H226", GhsStatementKind.Physical, "易燃液体和蒸气", "GHS02", true),
        ["H228"] = new("H228", GhsStatementKind.Physical, "易燃固体", "GHS02", true),
        ["H242"] = new("H242", GhsStatementKind.Physical, "加热可能起火", "GHS02", true),
        ["H272"] = new("H272", GhsStatementKind.Physical, "可能加剧燃烧；氧化剂", "GHS03", true),
        ["H290"] = new("H290", GhsStatementKind.Physical, "可能腐蚀金属", "GHS05", true),
        ["H301"] = new("H301", GhsStatementKind.Health, "吞咽会中毒", "GHS06", true),
        ["H302"] = new("H302", GhsStatementKind.Health, "吞咽有害", "GHS07", true),
        ["H304"] = new("H304", GhsStatementKind.Health, "吞咽并进入呼吸道可能致命", "GHS08", true),
        ["H311"] = new("H311", GhsStatementKind.Health, "皮肤接触会中毒", "GHS06", true),
        ["H312"] = new("H312", GhsStatementKind.Health, "皮肤接触有害", "GHS07", true),
        ["H314"] = new("H314", GhsStatementKind.Health, "造成严重皮肤灼伤和眼损伤", "GHS05", true),
        ["H315"] = new("H315", GhsStatementKind.Health, "造成皮肤刺激", "GHS07", true),
        ["H317"] = new("H317", GhsStatementKind.Health, "可能造成皮肤过敏反应", "GHS07", true),
        ["H318"] = new("H318", GhsStatementKind.Health, "造成严重眼损伤", "GHS05", true),
        ["H319"] = new("H319", GhsStatementKind.Health, "造成严重眼刺激", "GHS07", true),
        ["H330"] = new("H330", GhsStatementKind.Health, "吸入致命", "GHS06", true),
        ["H332"] = new("H332", GhsStatementKind.Health, "吸入有害", "GHS07", true),
        ["H335"] = new("H335", GhsStatementKind.Health, "可能引起呼吸道刺激", "GHS07", true),
        ["H340"] = new("H340", GhsStatementKind.Health, "可能造成遗传性缺陷", "GHS08", true),
        ["H350"] = new("H350", GhsStatementKind.Health, "可能致癌", "GHS08", true),
        ["H361"] = new("H361", GhsStatementKind.Health, "怀疑对生育能力或胎儿造成伤害", "GHS08", true),
        ["H372"] = new("H372", GhsStatementKind.Health, "长期或反复接触会对器官造成损害", "GHS08", true),
        ["H400"] = new("H400", GhsStatementKind.Environmental, "对水生生物毒性极大", "GHS09", true),
        ["H410"] = new("H410", GhsStatementKind.Environmental, "对水生生物毒性极大并具有长期持续影响", "GHS09", true),
        ["H411"] = new("H411", GhsStatementKind.Environmental, "对水生生物有毒并具有长期持续影响", "GHS09", true),
        ["P210"] = new("P210", GhsStatementKind.Prevent, "远离热源、火花、明火、热表面。禁止吸烟。", null, true),
        ["P233"] = new("P233", GhsStatementKind.Prevent, "保持容器密闭。", null, true),
        ["P261"] = new("P261", GhsStatementKind.Prevent, "避免吸入粉尘、烟气、气体、烟雾、蒸气、喷雾。", null, true),
        ["P280"] = new("P280", GhsStatementKind.Prevent, "戴防护手套、穿防护服、戴防护眼罩、戴防护面具。", null, true),
        ["P302+P352"] = new("P302+P352", GhsStatementKind.Respond, "如皮肤沾染：用大量肥皂和水清洗。", null, true),
        ["P305+P351+P338"] = new("P305+P351+P338", GhsStatementKind.Respond, "如进入眼睛：用水小心冲洗几分钟。如戴隐形眼镜并可方便地取出，取出隐形眼镜。继续冲洗。", null, true),
        ["P310"] = new("P310", GhsStatementKind.Respond, "立即呼叫解毒中心或就医。", null, true),
        ["P403+P235"] = new("P403+P235", GhsStatementKind.Store, "存放在通风良好的地方。保持低温。", null, true),
        ["P410+P412"] = new("P410+P412", GhsStatementKind.Store, "避免阳光照射。避免暴露于超过 50 ℃ 的温度。", null, true),
        ["P501"] = new("P501", GhsStatementKind.Dispose, "按当地法规处置内装物和容器。", null, true),
    };

    /// <summary>已登记的语句（管理页展示用）。</summary>
    public static IReadOnlyCollection<GhsStatement> All => Map.Values;

    /// <summary>归一后精确查找；未登记返回 null。</summary>
    public static GhsStatement? Find(string? code)
    {
        // Blank input returns null at once. Otherwise the code is normalized first, so "h225: any
        // text" finds the H225 entry.
        if (string.IsNullOrWhiteSpace(code)) return null;
        var norm = Normalize(code);
        return norm is not null && Map.TryGetValue(norm, out var found) ? found : null;
    }

    /// <summary>
    /// Null comes back both for blank input and for unregistered codes, and ComplianceChecker uses
    /// that null to list codes that lack a translation.
    /// </summary>
    public static string? TextOf(string? code) => Find(code)?.TextZh;

    /// <summary>种类判断。先精确查，再按归一后代码的前两位字符定。</summary>
    public static GhsStatementKind KindOf(string? code)
    {
        // A registered code keeps its stored kind even if that differs from the prefix rule below.
        var exact = Find(code);
        if (exact is not null) return exact.Kind;
        var norm = Normalize(code);
        // After normalization the first character is H or P, and the second picks the kind:
        // unregistered H401 is Environmental, P370 is Respond, and H1xx or a bare "H" is Unknown.
        if (norm is null || norm.Length < 2) return GhsStatementKind.Unknown;
        return (norm[0], norm[1]) switch
        {
            ('H', '2') => GhsStatementKind.Physical,
            ('H', '3') => GhsStatementKind.Health,
            ('H', '4') => GhsStatementKind.Environmental,
            ('P', '2') => GhsStatementKind.Prevent,
            ('P', '3') => GhsStatementKind.Respond,
            ('P', '4') => GhsStatementKind.Store,
            ('P', '5') => GhsStatementKind.Dispose,
            _ => GhsStatementKind.Unknown,
        };
    }

    /// <summary>
    /// 排序键：按种类分 1~4，未知种类排 9（靠后）。
    /// </summary>
    public static int SortOrder(string? code) => KindOf(code) switch
    {
        GhsStatementKind.Physical or GhsStatementKind.Prevent => 1,
        GhsStatementKind.Health or GhsStatementKind.Respond => 2,
        GhsStatementKind.Environmental or GhsStatementKind.Store => 3,
        GhsStatementKind.Dispose => 4,
        _ => 9,
    };

    /// <summary>
    /// 从 JSON 加载语句，同码覆盖既有条目并标记为 Curated；返回加载的条数。
    /// </summary>
    public static int LoadFromJson(string json)
    {
        // Property names match case-insensitively. A JSON literal null becomes an empty list and
        // loads zero entries, while malformed JSON throws from the serializer.
        var items = JsonSerializer.Deserialize<List<GhsStatement>>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? new List<GhsStatement>();
        var count = 0;
        foreach (var item in items)
        {
            var norm = Normalize(item.Code);
            // Items whose code does not normalize to an H or P code are skipped and not counted.
            if (norm is null) continue;
            // The item is stored under its normalized key, with Code rewritten to match. It
            // replaces any built-in or earlier entry with that key, and duplicates within one
            // array each count, the last one winning.
            Map[norm] = item with { Code = norm, Curated = true };
            count++;
        }
        return count;
    }

    /// <summary>去掉冒号及其后的部分，大写、去空格；非 H/P 开头返回 null。</summary>
    public static string? Normalize(string? code)
    {
        // Null, empty or whitespace-only input returns null.
        if (string.IsNullOrWhiteSpace(code)) return null;
        var c = code.Trim().ToUpperInvariant();
        var colon = c.IndexOf(':');
        // A colon is honored only after position 0, so "H225: flammable" becomes "H225". A leading
        // colon leaves the text whole, and the prefix test below then rejects it.
        if (colon > 0) c = c[..colon];
        // Spaces are removed and the full-width plus becomes ASCII, so "P301 ＋ P310" turns into
        // "P301+P310".
        c = c.Replace(" ", "").Replace("＋", "+");
        // Only the first letter is tested. A passing combined code is then split with empty
        // segments dropped, so "P301++P310" becomes "P301+P310" and "P301+" becomes "P301".
        if (!c.StartsWith('H') && !c.StartsWith('P')) return null;
        // 组合码去掉空段
        return c.Contains('+') ? string.Join('+', c.Split('+', StringSplitOptions.RemoveEmptyEntries)) : c;
    }
}
