/*
 * Parses scanned GS1 element strings into an ordered list of (AI, value) pairs, and bare two-digit
 * AIs are accepted only from 01, 10, 11, 17 and 21. Parse walks the text left to right, reading
 * each AI from brackets or as two bare digits. ReadValue then extracts the value and returns the
 * next read position together with the running ambiguity flag. Fixed-length AIs take their set
 * width, while variable ones stop at FNC1, at the next '(' when bracketed, or at the end of the
 * text. ContainsSwallowedAi judges whether a bare value read to the end absorbed later fields.
 */
namespace BelreLia.Core.Compliance;

/// <summary>
/// GS1 元素字符串解析（批号/日期/GTIN 等），用纯函数解析扫描文本。
/// 解析口径：
///   - 带括号 (21)N：括号自界定，读到 FNC1、下一个 ( 或文本尾
///   - 无括号 2 位 AI：定长 AI（01 14 位、11/17 6 位）免 FNC1；变长 AI 读到 GS/| 或文本尾
///   - 已知 AI 集 {01,10,11,17,21}；无括号变长字段读到文本尾且其中还能找到已知 AI 时标记 Ambiguous。
/// </summary>
public static class Gs1ElementString
{
    /// <summary>
    /// Both the ASCII group separator and '|' end a variable field.
    /// </summary>
    private static readonly char[] Fnc1 = ['\u001D', '|'];
    /// <summary>
    /// Any AI not listed here is read as variable-length, including bracketed AIs outside the known
    /// set.
    /// </summary>
    private static readonly Dictionary<string, int> FixedLength = new() { ["01"] = 14, ["11"] = 6, ["17"] = 6 };

    public sealed record Result(List<(string Ai, string Value)> Data, bool Ambiguous, string? Note);

    public static Result Parse(string? content)
    {
        var data = new List<(string Ai, string Value)>();
        if (string.IsNullOrWhiteSpace(content)) return new Result(data, false, null);
        var s = content.Trim();
        var ambiguous = false;
        var i = 0;
        while (i < s.Length)
        {
            string ai;
            if (s[i] == '(')
            {
                var close = s.IndexOf(')', i + 1);
                // An unclosed bracket ends parsing quietly, keeping the pairs already read without
                // marking the result ambiguous.
                if (close < 0) break;
                ai = s.Substring(i + 1, close - i - 1);
                i = close + 1;
                (i, ambiguous) = ReadValue(s, ai, i, data, ambiguous, parenthesized: true);
            }
            else
            {
                if (i + 2 > s.Length) break;
                ai = s.Substring(i, 2);
                // Bare text can't be split without knowing the AI, so an unknown one stops parsing
                // and returns an ambiguous result with its own note.
                if (!IsKnownAi(ai))
                    return new Result(data, true, $"遇到不支持的 AI（{ai}），已停止解析");
                i += 2;
                (i, ambiguous) = ReadValue(s, ai, i, data, ambiguous, parenthesized: false);
            }
        }

        // Here the flag can only come from swallowed-AI detection.
        return new Result(data, ambiguous, ambiguous ? "变长字段（批号/序列号）缺少 FNC1 分隔符，可能被截断" : null);
    }

    private static (int next, bool ambiguous) ReadValue(string s, string ai, int start, List<(string, string)> data, bool ambiguous, bool parenthesized)
    {
        if (FixedLength.TryGetValue(ai, out var len))
        {
            // A fixed field that runs past the end keeps whatever remains and does not raise the
            // ambiguity flag.
            if (start + len > s.Length)
            {
                data.Add((ai, s[start..]));
                return (s.Length, ambiguous);
            }
            data.Add((ai, s.Substring(start, len)));
            return (start + len, ambiguous);
        }

        // 变长：FNC1 自界定（带括号时取 FNC1 与下一个 ( 中较近者）
        var fnc1 = s.IndexOfAny(Fnc1, start);
        // When bracketed, a '(' that comes before the separator is the nearer boundary, so the '('
        // branch cuts the value instead. For example, "(10)AB(21)X|" yields 10=AB and then 21=X.
        if (fnc1 >= 0 && !(parenthesized && s.IndexOf('(', start, fnc1 - start) >= 0))
        {
            data.Add((ai, s.Substring(start, fnc1 - start)));
            return (fnc1 + 1, ambiguous);
        }

        if (parenthesized)
        {
            var next = s.IndexOf('(', start);
            if (next >= 0)
            {
                data.Add((ai, s.Substring(start, next - start)));
                return (next, ambiguous);
            }
            data.Add((ai, s[start..]));
            return (s.Length, ambiguous);
        }

        // 无括号无 FNC1 的变长字段不可自界定：读到文本尾，
        // 若其中还能找到后续已知 AI，就标记非确定。
        var tail = s[start..];
        data.Add((ai, tail));
        // For example, bare "10ABC1712345678" reads all of "ABC1712345678" as the value, and "17"
        // with 8 characters after it (at least 6) raises the flag.
        if (ContainsSwallowedAi(tail)) ambiguous = true;
        return (s.Length, ambiguous);
    }

    private static bool IsKnownAi(string ai) => ai is "01" or "10" or "11" or "17" or "21";

    // 在字段内部（从第 2 位起）查找已知 AI：定长 AI 后剩余长度不少于其定长、
    // 变长 AI 后剩余至少 4 位时，视为吞并了后续 AI。
    private static bool ContainsSwallowedAi(string tail)
    {
        // Starting at index 1 ignores an AI-like pair at the value's start; fixed AIs need their
        // full width after them, variable ones four characters.
        if (tail.Length < 6) return false;
        for (var i = 1; i + 2 < tail.Length; i++)
        {
            var ai = tail.Substring(i, 2);
            if (!IsKnownAi(ai)) continue;
            var lenAfter = tail.Length - (i + 2);
            if (FixedLength.TryGetValue(ai, out var fixedLen) ? lenAfter >= fixedLen : lenAfter >= 4)
                return true;
        }
        return false;
    }

    /// <summary>把解析结果渲染成可读文本（(AI)值，空格分隔），便于回显。</summary>
    public static string ToHri(IEnumerable<(string Ai, string Value)> data)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (ai, value) in data)
        {
            // For example, [(01, 09501101530003), (10, AB)] renders as "(01)09501101530003
            // (10)AB".
            if (sb.Length > 0) sb.Append(' ');
            sb.Append('(').Append(ai).Append(')').Append(value);
        }
        return sb.ToString();
    }
}
