using System.Text.RegularExpressions;
using BelreLia.Models;

namespace BelreLia.Core.Compliance;

/// <summary>
/// 从一段自由文本里抽 H/P 代码。
///
/// 用法：把 GHS 分类结论或 MSDS 第 2 部分粘进来，自动得到代码集合。
///
/// 不做「理解句子意思」那种事——识别代码就够了。
/// 句子本身由 <see cref="GhsStatements.TextOf"/> 照着标准译。
/// </summary>
public static class GhsCodeExtractor
{
    // GB 30000.3 / UN GHS Rev.10：H 码都是 H + 3 位
    private static readonly Regex HPattern = new(@"H\d{3}", RegexOptions.Compiled);

    // GB 30000.4：单码 P### 或 组合码 P###+P###（+ 可能有空格，也可能分行）
    private static readonly Regex PPattern = new(@"P\d{3}(?:\s*\+\s*P\d{3})*", RegexOptions.Compiled);

    /// <summary>
    /// The pattern has no word boundary, so "H3150" yields "H315".
    /// </summary>
    public static List<string> ExtractH(string? text) => Extract(text, HPattern);

    public static List<string> ExtractP(string? text) => Extract(text, PPattern);

    private static List<string> Extract(string? text, Regex pattern)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        // The input is upper-cased first, so "h315" is found, and every result is upper-case.
        foreach (Match m in pattern.Matches(text.ToUpperInvariant()))
        {
            // 组合码里去掉空白，保证 "P301 + P310" 和 "P301+P310" 算同一条
            var v = Regex.Replace(m.Value, @"\s+", "");
            // The first occurrence's order is kept and later duplicates are dropped. Combined
            // codes stay whole, so "P301+P310" and "P301" are both listed.
            if (!result.Contains(v))
            {
                result.Add(v);
            }
        }
        return result;
    }

    /// <summary>
    /// 由危险性说明反推信号词（UN GHS Rev.10 Table 3.2）：
    /// 只要有一条在 <see cref="DangerCodes"/> 里，标签上就得写【危险】，否则写【警告】；
    /// 没有任何 H 码时为【无】。
    /// </summary>
    public static string InferSignalWord(IEnumerable<string> hCodes)
    {
        // Codes are not trimmed or normalized here. "H300 " misses the set and yields "Warning".
        var list = hCodes.ToList();
        if (list.Count is 0)
        {
            return "None";
        }
        return list.Any(DangerCodes.Contains) ? "Danger" : "Warning";
    }

    /// <summary>信号词为「危险」的 H 码集合。</summary>
    private static readonly HashSet<string> DangerCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        // 急性毒性（吞 / 皮）
        "H300", "H301", "H310", "H311",
        // 皮肤腐蚀，伴有严重眼损伤
        "H314",
        // 严重眼损伤
        "H318",
        // 高度易燃液体
        "H225",
        // 吸入危害
        "H304",
        // 急性毒性（吸入）
        "H330",
        // 生殖细胞致突变性、致癌性
        "H340", "H350",
        // 特异性靶器官毒性（反复）
        "H372",
    };
}
