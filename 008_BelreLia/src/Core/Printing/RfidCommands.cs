/*
 * Builds RFID encode commands for a label. A payload holds one or more EPC placements plus a bit
 * length and a verify flag. The two builders render it as a text fragment that RasterCommands
 * splices in before the bitmap, and both skip placements whose EPC is blank after normalisation.
 */
namespace BelreLia.Core.Printing;

using System.Linq;
using System.Text;

/// <summary>一格标签上要写入标签芯片的数据。<paramref name="EpcHex"/> 是十六进制字符串，
/// 长度应为位宽 / 4。</summary>
public sealed record RfidTagPlacement(string EpcHex, int PositionDots = 8); // 8 点 ≈ 1 mm

/// <summary>芯片数据的整体设定：各格要写的 EPC、位宽以及写入后是否回读校验。</summary>
public sealed record RfidPayload(IReadOnlyList<RfidTagPlacement> Tags, int BitLength = 96, bool VerifyAfterWrite = true)
{
    /// <summary>单格写一个 EPC 的简化构造。</summary>
    public RfidPayload(string epcHex, int bitLength = 96, bool verifyAfterWrite = true)
        : this(
            new[] { new RfidTagPlacement(epcHex) },
            bitLength,
            verifyAfterWrite)
    {
    }

    /// <summary>
    /// True when at least one placement has a non-blank EPC; an empty tag list gives false.
    /// </summary>
    public bool HasData => Tags.Any(t => !string.IsNullOrWhiteSpace(t.EpcHex));
}

/// <summary>把 RFID 数据编码成打印机认得的命令片段，能直接拼在 <see cref="RasterCommands"/> 里。
/// 格式分两类：ZPL 用 ^RS/^RFW（支持每格不同 EPC）；TSPL 只有单格整纸共用一个 EPC 的形式。</summary>
public static class RfidCommands
{
    /// <summary>ZPL：每格独立声明 ^RS（位置），再 ^RFW,H （十六进制写入）；<c>VerifyAfterWrite</c> 时追加 ^RV。</summary>
    public static string ForZpl(RfidPayload payload)
    {
        var sb = new StringBuilder();
        foreach (var tag in payload.Tags)
        {
            string epc = Normalize(tag.EpcHex);
            // A placement that normalises to empty is skipped without writing any ^RS.
            if (epc.Length == 0) continue;
            // Negative positions are clamped to 0.
            sb.Append("^RS").Append(Math.Max(0, tag.PositionDots)).Append(",,,1");
            sb.Append("^RFW,H");
            sb.Append("^FD").Append(epc).Append("^FS");
            if (payload.VerifyAfterWrite) sb.Append("^RV");
        }
        return sb.ToString();
    }

    /// <summary>TSPL：整纸只支持一个 EPC；没有非空 EPC 时返回空串，多于一个时抛出 <see cref="NotSupportedException"/>。
    /// 多格各自成 EPC 需要外面先排一格一纸，或换用 ZPL。</summary>
    public static string ForTspl(RfidPayload payload)
    {
        var tags = payload.Tags.Where(t => Normalize(t.EpcHex).Length > 0).ToList();
        if (tags.Count == 0) return string.Empty;
        if (tags.Count > 1)
            throw new NotSupportedException("TSPL 不支持一张纸上逐格写多个 EPC，请改用单格排版或 ZPL。");
        // Any bit length other than 128 is sent as 96, so a payload with 64 is written as 96.
        int bits = payload.BitLength == 128 ? 128 : 96;
        // The EPC goes out normalised: an input of 30 34-ab is written as 3034AB.
        return $"RFID EPC,{bits},{Normalize(tags[0].EpcHex)}\r\n";
    }

    /// <summary>去掉空格和连字符并转大写。</summary>
    private static string Normalize(string epc)
        => (epc ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
}
