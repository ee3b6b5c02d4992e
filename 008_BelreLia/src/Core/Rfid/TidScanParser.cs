namespace BelreLia.Core.Rfid;

/// <summary>一行 <c>EPC &lt;分隔符&gt; TID</c>。</summary>
/// <param name="Epc">EPC（SGTIN-96 头为 <c>30</c>）。</param>
/// <param name="Tid">芯片唯一标识（TID）。</param>
public sealed record RfidTidScan(string Epc, string Tid);

/// <summary>解析机台烧录批次文本（EPC / TID）。</summary>
public static class TidScanParser
{
    /// <summary>解析文本（空白行 / <c>#</c> 开头的注释行跳过）。
    /// <para>
    /// 机台烧出的样本是 <c>EPC,TID</c>（EPC 在前）。每行取前两列：
    /// 若只有第二列像 24 位 HEX 的 EPC，则交换；若两列都是 24 位 HEX，
    /// 只有当第一列不以 SGTIN 头 <c>30</c> 开头而第二列以之开头时才交换，兼容 TID 在前的导出。
    /// </para>
    /// </summary>
    public static IReadOnlyList<RfidTidScan> Parse(string? text)
    {
        var rows = new List<RfidTidScan>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return rows;
        }

        // Splitting on both CR and LF with empty entries removed handles CRLF, LF and CR files
        // without producing blank rows.
        foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            // 支持逗号 / 分号 / 制表符，也容忍空格分隔。
            var parts = line.Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A single-column line is skipped silently. Columns after the second are ignored.
            if (parts.Length < 2)
            {
                continue;
            }

            // Prefixes are stripped before normalizing, so "epc:3034…" works. Uppercasing lets the
            // "30" header test match lowercase input.
            var first  = Sgtin96.NormalizeEpc(CleanToken(parts[0]));
            var second = Sgtin96.NormalizeEpc(CleanToken(parts[1]));

            // 机台烧录文件固定为「EPC,TID」；只有第二列像 EPC 时交换。
            if (!LooksLikeEpc(first) && LooksLikeEpc(second))
            {
                (first, second) = (second, first);
            }
            else if (LooksLikeEpc(first) && LooksLikeEpc(second)
                     && !StartsWithSgtinHeader(first) && StartsWithSgtinHeader(second))
            {
                // 导出可能写反（TID 在前、EPC 在后）。SGTIN-96 的头固定为 30，
                // 当首列不是头而次列是 30 开头的 HEX 时交换。
                (first, second) = (second, first);
            }

            // When neither column is 24-digit hex, the row is kept in file order, with the first
            // column taken as the EPC.
            rows.Add(new RfidTidScan(Epc: first, Tid: second));
        }

        return rows;
    }

    /// <summary>24 字符 HEX = SGTIN-96 的标准长度，用于区分「首列/次列」。</summary>
    private static bool LooksLikeEpc(string hex) => hex.Length == 24 && Sgtin96.IsHex(hex);

    /// <summary>SGTIN-96 的头固定为 0x30。
    /// 用于在两列都像 24 位 HEX 时辨认哪一列是 EPC。</summary>
    private static bool StartsWithSgtinHeader(string hex) => hex.StartsWith("30", StringComparison.Ordinal);

    /// <summary>去掉常见的 `EPC:` / `TID=` 前缀（不区分大小写）。</summary>
    private static string CleanToken(string raw)
    {
        var trimmed = raw.Trim();
        foreach (var prefix in new[] { "EPC:", "EPC=", "TID:", "TID=" })
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[prefix.Length..].Trim();
            }
        }

        return trimmed;
    }
}
