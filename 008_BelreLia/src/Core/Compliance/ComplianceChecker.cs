/*
 * Runs label compliance rules against a ComplianceContext and returns a flat list of violations,
 * each with a rule id, a severity and a message. Check sends one standard to its rule method, and
 * CheckAll joins the UDI, GHS and GMP results in that order. Each rule method builds its own list,
 * and no state is shared apart from the static pictogram pair table. Every text-based rule reads
 * through AllTexts, so keyword, phone and DI searches all see the same flattened element text. For
 * normalizing, ranking and looking up GHS codes, the rules rely on GhsStatements.
 */
using System.Text.RegularExpressions;
using BelreLia.Models;

namespace BelreLia.Core.Compliance;

/// <summary>
/// 合规规则引擎。规则是<b>查表式</b>的：把监管条文的要求拆成
/// (条件 → 违规) 的条目，而不是散落在 if/else 里。好处是可列出、可单测、可逐条追溯。
/// </summary>
public static class ComplianceChecker
{
    /// <summary>
    /// A standard value with no arm falls to the default and yields an empty list instead of
    /// throwing, so it reports no violations.
    /// </summary>
    public static IReadOnlyList<ComplianceViolation> Check(ComplianceContext ctx, ComplianceStandard standard)
        => standard switch
        {
            ComplianceStandard.Gs1Udi => CheckUdi(ctx),
            ComplianceStandard.Ghs => CheckGhs(ctx),
            ComplianceStandard.Gmp => CheckGmp(ctx),
            _ => []
        };

    /// <summary>
    /// Each Check call returns its own list, and ToList materializes the concatenation, so callers
    /// get one list ordered UDI, then GHS, then GMP.
    /// </summary>
    public static IReadOnlyList<ComplianceViolation> CheckAll(ComplianceContext ctx)
        => Check(ctx, ComplianceStandard.Gs1Udi)
           .Concat(Check(ctx, ComplianceStandard.Ghs))
           .Concat(Check(ctx, ComplianceStandard.Gmp))
           .ToList();

    // ─── GHS ─────────────────────────────────────────────────────────────
    //
    // GHS 出现在两个地方，监管力度不同：
    //   · 工作场所标签（WHS）：法律强制（职业病防治法；OSHA 29 CFR 1910.1200）
    //   · 化学品包装标签（QB/T 4698）：中国的强制性质量标准
    //
    // 这里按后者把关。

    private static IReadOnlyList<ComplianceViolation> CheckGhs(ComplianceContext ctx)
    {
        var list = new List<ComplianceViolation>();
        var ghs = ctx.Ghs;

        // ① 内装物体积 ↔ 最小标签尺寸（QB/T 4698 §6.2）
        var (minW, minH, simplified) = MinLabelSizeMm(ghs.VolumeLiters);

        // The volume picks the path: 0.05 L returns the simplified flag with a 0×0 minimum, so
        // only an Info note is added; 2 L returns 50×75 mm and goes to the size comparison.
        if (simplified)
        {
            list.Add(new(
                "GHS-SIZE-SIMPLIFIED",
                ComplianceSeverity.Info,
                $"容器 ≤100 mL 可用简化标签（不含防范说明）；当前 {ctx.WidthMm:0.#}×{ctx.HeightMm:0.#} mm"));
        }
        else if (ctx.WidthMm + 0.01 < minW || ctx.HeightMm + 0.01 < minH)
        {
            // The 0.01 mm slack in the condition keeps rounding from failing a label at the limit:
            // a width of 49.995 against a 50 minimum passes, because 49.995 + 0.01 is not below
            // 50. A 40×80 label on a 2 L container fails on width.
            list.Add(new(
                "GHS-SIZE",
                ComplianceSeverity.Error,
                $"标签 {ctx.WidthMm:0.#}×{ctx.HeightMm:0.#} mm 小于 {ghs.VolumeLiters:0.##} L 包装要求的最小尺寸 {minW}×{minH} mm"));
        }

        // ② 象形图互斥（UN GHS Rev.10；QB/T 4698 §6.4）

        foreach (var (a, b, why) in PictogramMutex)
        {
            // Each table pair is tested on its own, so a label carrying GHS05, GHS06 and GHS07
            // receives two separate warnings.
            if (ghs.Pictograms.Contains(a) && ghs.Pictograms.Contains(b))
            {
                list.Add(new(
                    "GHS-PICTO-MUTEX", ComplianceSeverity.Warn,
                    $"{a} 与 {b} 不应同时出现：{why}"));
            }
        }

        // ③ 信号词（UN GHS Rev.10 Table 3.2）

        var signal = (ghs.SignalWord ?? "None").Trim();
        // A null signal word counts as None, and the comparison is case-insensitive after
        // trimming, so " danger " passes while any other value, including a translated word, is
        // reported as an Error.
        if (!signal.Equals("Danger", StringComparison.OrdinalIgnoreCase)
            && !signal.Equals("Warning", StringComparison.OrdinalIgnoreCase)
            && !signal.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new(
                "GHS-SIGNAL-VALUE", ComplianceSeverity.Error,
                $"信号词只能是「危险 / 警告 / 无」，当前是「{signal}」"));
        }

        // Each H code is normalized and keeps its original index. Entries that normalize to null
        // are dropped, so a list holding only unusable entries counts as empty below. Normalize
        // also accepts P-prefixed codes, so those stay in the list.
        var resolved = ghs.HCodes
            .Select((code, i) => (code: GhsStatements.Normalize(code), idx: i))
            .Where(x => x.code is not null)
            .ToList();

        if (resolved.Count == 0)
        {
            list.Add(new("GHS-H-EMPTY", ComplianceSeverity.Error, "至少要有一条危险性说明（H 码）"));
        }
        else
        {
            // ④ H 码排序 物理→健康→环境（UN GHS Rev.10 Chapter 1.4 §7）

            foreach (var pair in resolved.Zip(resolved.Skip(1), (a, b) => (a, b))
                                          .Where(p => GhsStatements.SortOrder(p.a.code) > GhsStatements.SortOrder(p.b.code)))
            {
                // Zip with Skip(1) pairs each code only with its successor, so only adjacent
                // inversions are reported. For H400, H225, H315, one warning is raised for H400
                // before H225 (ranks 3 > 1), and H225 then H315 (1, 2) passes. Unknown kinds rank
                // 9.
                list.Add(new(
                    "GHS-H-ORDER", ComplianceSeverity.Warn,
                    $"危险性说明需按 物理→健康→环境 排列：{pair.a.code} 在 {pair.b.code} 之前"));
            }

            // ⑤ 没收录的代码——诚实告知，不假装合规
            var unknown = resolved.Where(x => GhsStatements.TextOf(x.code) is null)
                                  .Select(x => x.code).Distinct().ToList();
            // TextOf is null for codes absent from the statement table. Distinct lists each such
            // code once, as an Info note rather than an error.
            if (unknown.Count > 0)
            {
                list.Add(new(
                    "GHS-H-UNKNOWN", ComplianceSeverity.Info,
                    "这些 H 码没收录中文短语，需按 GB 30000 系列原文核对：" + string.Join("、", unknown)));
            }

            // ⑥ 象形图是否覆盖了危险种类（UN GHS Rev.10 表 1.4.2 的「常见搭配」）

            var needPictos = resolved
                .Select(x => GhsStatements.Find(x.code)?.Pictogram)
                .Where(p => p is not null)
                .Distinct()
                .ToList();

            // needPictos holds the distinct pictogram of every registered code, and unregistered
            // codes add nothing. For H225 and H302, GHS02 and GHS07 are required, and any of them
            // not selected is listed in one warning.
            var missing = needPictos.Where(p => !ghs.Pictograms.Contains(p!)).ToList();
            if (missing.Count > 0)
            {
                list.Add(new(
                    "GHS-PICTO-MISSING", ComplianceSeverity.Warn,
                    "这些 H 码通常要配象形图：" + string.Join("、", missing) + "（当前未勾选）"));
            }
        }

        // ⑦ P 码需覆盖 预防 / 事故响应 / 安全储存 / 废弃处置 四类（QB/T 4698 §6.5）

        if (!simplified)
        {
            // Simplified labels skip this block. Each normalized P code gives its second character
            // as a category digit, so a combined code such as P301+P310 counts only toward
            // category 3 from its first segment.
            var categories = ghs.PCodes
                .Select(GhsStatements.Normalize)
                .Where(c => c is not null)
                .Select(c => c![1])
                .ToHashSet();

            // Each missing category adds its own warning, so a label with only P210 and P501 gets
            // two: one for category 3 and one for category 4.
            foreach (var (cat, name) in new[] { ('2', "预防"), ('3', "事故响应"), ('4', "安全储存"), ('5', "废弃处置") })
            {
                if (!categories.Contains(cat))
                {
                    list.Add(new(
                        "GHS-P-INCOMPLETE", ComplianceSeverity.Warn,
                        $"防范说明缺少「{name}」类（P{cat}xx）"));
                }
            }
        }

        // ⑧ 应急咨询电话（GB 30000.28 §4.1.6）

        if (ghs.RequireEmergencyPhone && !HasEmergencyPhone(ctx.Elements))
        {
            // HasEmergencyPhone needs a single text that both contains the keyword 应急 and matches
            // a phone pattern. The keyword in one element and the number in another do not count.
            list.Add(new(
                "GHS-PHONE", ComplianceSeverity.Warn,
                "未找到应急咨询电话文本（GB 15258 要求境内 24 小时应急电话）"));
        }

        return list;
    }

    /// <summary>
    /// QB/T 4698 §6.2 表 1：内装物体积 → 标签最小尺寸（mm）。
    /// ≤100 mL 走简化标签（不含防范说明）。
    /// </summary>
    public static (double MinWidthMm, double MinHeightMm, bool Simplified) MinLabelSizeMm(double volumeLiters)
        => volumeLiters switch
        {
            <= 0.100 => (0, 0, true),
            <= 3.0 => (50, 75, false),
            <= 50.0 => (75, 100, false),
            <= 500.0 => (100, 150, false),
            <= 1000.0 => (150, 200, false),
            _ => (200, 300, false)
        };

    // ─── UDI (GS1) ───────────────────────────────────────────────────────

    private static IReadOnlyList<ComplianceViolation> CheckUdi(ComplianceContext ctx)
    {
        var list = new List<ComplianceViolation>();
        var udi = ctx.Udi;

        // With no AI entries the later checks have nothing to inspect, so the method returns right
        // after this single error.
        if (udi.Data.Count == 0)
        {
            list.Add(new("UDI-EMPTY", ComplianceSeverity.Error, "没有任何 UDI 应用标识符（至少需要 AI(01) 设备标识）"));
            return list;
        }
        // FindIndex finds the first variable-length AI (10 or 21), and every fixed-length AI after
        // it counts as misplaced. In (01),(10),(17) the (17) is reported, while (01),(17),(10)
        // passes.
        var firstVariable = udi.Data.FindIndex(d => IsVariableLength(d.Ai));
        if (firstVariable >= 0)
        {
            // 变长 AI 不能排在定长 AI 前面（GS1 通用规范 7.9）
            var misplaced = udi.Data.Skip(firstVariable).Where(d => !IsVariableLength(d.Ai)).ToList();
            if (misplaced.Count > 0)
            {
                list.Add(new(
                    "UDI-AI-ORDER", ComplianceSeverity.Error,
                    "预定义长度的 AI 必须排在前面：" + string.Join("、", misplaced.Select(d => $"({d.Ai})"))
                    + " 出现在变长 AI 之后"));
            }
        }

        // AI keys are compared with parentheses trimmed, so "(01)" and "01" match. AIs other than
        // 01, 10, 11, 17 and 21 get no value check.
        foreach (var (ai, data) in udi.Data)
        {
            var value = (data ?? string.Empty).Trim();
            var key = ai.Trim('(', ')');

            switch (key)
            {
                case "01":
                    if (!Regex.IsMatch(value, @"^\d{14}$"))
                    {
                        list.Add(new("UDI-AI-LEN", ComplianceSeverity.Error, $"AI(01) 必须是 14 位数字，当前「{value}」"));
                    }
                    break;

                case "11":
                case "17":
                    // The six-digit regex runs first and short-circuits, so IsValidGs1Date only
                    // receives strings long enough for its three two-character slices.
                    if (!Regex.IsMatch(value, @"^\d{6}$") || !IsValidGs1Date(value))
                    {
                        list.Add(new("UDI-AI-DATE", ComplianceSeverity.Error, $"AI({key}) 必须是合法的 YYMMDD（6 位），当前「{value}」"));
                    }
                    break;

                case "10":
                case "21":
                    // Empty and over-long values share one error: a 21-character lot reports
                    // length 21.
                    if (value.Length is > 20 or 0)
                    {
                        list.Add(new("UDI-AI-LEN", ComplianceSeverity.Error, $"AI({key}) 长度须在 1~20，当前 {value.Length}"));
                    }
                    // The non-ASCII test is separate from the length test, so one value can
                    // produce both an error and a warning.
                    if (value.Any(ch => ch > 127))
                    {
                        list.Add(new("UDI-CHARSET", ComplianceSeverity.Warn, $"AI({key}) 含非 ASCII 字符，GS1 编码会失败"));
                    }
                    break;
            }
        }

        // GS1 体系的 UDI 载体只能是 DataMatrix（GB/T 41106 / FDA GS1 指南）

        if (udi.RequireDataMatrix
            && !ctx.Elements.OfType<BarcodeElement>().Any(b => b.Symbology.Contains("DataMatrix", StringComparison.OrdinalIgnoreCase)))
        {
            // Only barcode elements count here, and their symbology name need only contain
            // DataMatrix, case-insensitively, so a name like "GS1 DataMatrix" satisfies the rule.
            list.Add(new("UDI-SYMBOL", ComplianceSeverity.Error, "缺少 DataMatrix 载体（GS1 体系的 UDI 载体要求）"));
        }

        // UDI-DI 文本（HRI）是载体内容的「明文镜像」：机读码读不了时，人得能读（GB/T 41106）

        if (udi.RequireHri)
        {
            var di = udi.Data.FirstOrDefault(d => d.Ai.Trim('(', ')') == "01").Value;
            // A null or empty DI skips the HRI check. Otherwise some element text must contain the
            // DI, compared case-insensitively.
            if (!string.IsNullOrEmpty(di) && !HasTextContaining(ctx.Elements, di))
            {
                list.Add(new("UDI-HRI", ComplianceSeverity.Warn, "未找到人眼可读部分（应包含 DI：" + di + "）"));
            }
        }

        return list;
    }

    /// <summary>FNC1 第一位的分割规则：UDI 里的变长段（10/21）只能排在最后。</summary>
    private static bool IsVariableLength(string ai)
    {
        var k = ai.Trim('(', ')');
        return k == "10" || k == "21";
    }

    private static bool IsValidGs1Date(string yymmdd)
    {
        // Each two-digit slice is parsed on its own, and the year is taken as 2000 + YY. A
        // leap-year YY therefore allows day 29 in month 02.
        if (!int.TryParse(yymmdd.AsSpan(0, 2), out var y)
            || !int.TryParse(yymmdd.AsSpan(2, 2), out var m)
            || !int.TryParse(yymmdd.AsSpan(4, 2), out var d))
        {
            return false;
        }
        if (m is < 1 or > 12)
        {
            return false;
        }
        if (d == 0)
        {
            return true; // DD=00 合法，表示「月底」
        }
        // Day 0 has already returned true. Other days are checked against the real month length,
        // so day 31 in month 04 fails.
        var year = 2000 + y;
        return d <= DateTime.DaysInMonth(year, m);
    }

    // ─── GMP ─────────────────────────────────────────────────────────────
    //
    // GMP 对「标签」的要求很少，这也是它最危险的地方：
    // 同一份标签如果已经打印，必须能追溯到当时的批记录。
    // 所以这些规则更多是「有没有」，而不是「对不对」。

    private static IReadOnlyList<ComplianceViolation> CheckGmp(ComplianceContext ctx)
    {
        var list = new List<ComplianceViolation>();

        // Keywords match case-insensitively as substrings of any element text, so "lot no."
        // satisfies the batch rule. Only the presence of the word is checked, not a value after
        // it.
        if (!HasKeyword(ctx.Elements, "批号", "批次", "Batch", "Lot", "BATCH"))
        {
            list.Add(new("GMP-BATCH", ComplianceSeverity.Error, "未找到批号字段（GMP 要求标签可追溯到批）"));
        }
        if (!HasKeyword(ctx.Elements, "有效期", "效期", "失效", "EXP", "Expiry"))
        {
            list.Add(new("GMP-EXPIRY", ComplianceSeverity.Error, "未找到有效期字段"));
        }
        // An unsealed template adds only a warning, so it never raises the Error count by itself.
        if (!ctx.Gmp.IsTemplateSealed)
        {
            list.Add(new(
                "GMP-SEALED", ComplianceSeverity.Warn,
                "模板尚未审批封存：受控标签应先审批再打印（防止「审的是 A、打的是 B」）"));
        }

        return list;
    }

    // ─── 辅助 ────────────────────────────────────────────────────────────

    private static IEnumerable<string> AllTexts(IReadOnlyList<ElementBase> elements)
    {
        // Yields one string per text-bearing element, lazily, with null turned into an empty
        // string. Text elements prefer DisplayText over Text, and element types not handled here
        // yield nothing.
        foreach (var el in elements)
        {
            switch (el)
            {
                case TextElement t:
                    yield return t.DisplayText ?? t.Text ?? "";
                    break;
                case SerialElement s:
                    yield return s.PreviewValue ?? "";
                    break;
                case BarcodeElement b:
                    yield return b.DisplayValue ?? "";
                    break;
                case TableElement tb:
                    // Every table cell is yielded, and a zero row or column count is treated as 1,
                    // so at least cell (0,0) is read. Missing cells give empty strings.
                    for (var r = 0; r < Math.Max(1, tb.Rows); r++)
                    for (var c = 0; c < Math.Max(1, tb.Columns); c++)
                        yield return tb.CellAt(r, c)?.RenderText ?? "";
                    break;
            }
        }
    }

    /// <summary>
    /// Any keyword in any text is enough, and an empty element list returns false.
    /// </summary>
    private static bool HasKeyword(IReadOnlyList<ElementBase> elements, params string[] keywords)
        => AllTexts(elements).Any(t => keywords.Any(k => t.Contains(k, StringComparison.OrdinalIgnoreCase)));

    private static bool HasTextContaining(IReadOnlyList<ElementBase> elements, string value)
        => AllTexts(elements).Any(t => t.Contains(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The pattern accepts a 3–4 digit prefix with 7–8 digits, a 400 number in 3-3-4 groups, or a
    /// leading-zero area code, each with an optional dash or space.
    /// </summary>
    private static bool HasEmergencyPhone(IReadOnlyList<ElementBase> elements)
        => AllTexts(elements).Any(t =>
            t.Contains("应急", StringComparison.OrdinalIgnoreCase)
            && Regex.IsMatch(t, @"\d{3,4}[- ]?\d{7,8}|400[- ]?\d{3}[- ]?\d{4}|0\d{2,3}[- ]?\d{7,8}"));

    /// <summary>
    /// Each row names two pictograms that should not appear together and the reason shown. CheckGhs
    /// iterates the whole table, so adding a row adds a rule.
    /// </summary>
    private static readonly (string A, string B, string Why)[] PictogramMutex =
    [
        ("GHS06", "GHS07", "骷髅(急性毒性) 与 感叹号(刺激) 同时出现属于重复警示"),
        ("GHS05", "GHS07", "腐蚀 与 感叹号(刺激) 同时出现属于重复警示"),
    ];
}
