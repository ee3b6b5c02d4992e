using System;
using System.Globalization;

namespace BelreLia.Core.Rfid;

/// <summary>
/// SGTIN-96 EPC 编码（GS1 TDS）。
/// <para>
/// 由公司前缀、商品参考与序列号（或 GTIN-14 + 公司前缀 + 序列号）生成 24 位十六进制 EPC，
/// 并提供 EPC 标准化与十六进制校验，供与回读值比对时使用。
/// </para>
/// <para>
/// filter 固定写 1（零售贸易项目）。
/// </para>
/// </summary>
public static class Sgtin96
{
    /// <summary>分区表（GS1 标准，TDS 1.x）：<c>(Partition, m 位, n 位)</c>，
    /// m = 公司前缀位数，n = 商品参考位数，m + n = 44。</summary>
    private static readonly (int Partition, int CompanyPrefixBits, int ItemReferenceBits)[] Partitions =
    {
        (0, 40, 4),
        (1, 37, 7),
        (2, 34, 10),
        (3, 30, 14),
        (4, 27, 17),
        (5, 24, 20),
        (6, 20, 24),
    };

    /// <summary>
    /// Serial field width. The mask keeps the low 38 bits, so the largest serial is 2^38-1 =
    /// 274,877,906,943.
    /// </summary>
    private const int SerialBits = 38;
    private const ulong SerialMask = (1UL << SerialBits) - 1;

    /// <summary>0x30，标识 SGTIN-96。</summary>
    private const int Header = 0x30;

    /// <summary>0b001，零售贸易项目。</summary>
    private const int FilterRetailItem = 1;

    /// <summary>
    /// 用公司前缀 + 商品参考 + 序列号编码 SGTIN-96（含 8 位 header + 3 位 filter + 3 位 partition）。
    /// </summary>
    /// <param name="companyPrefix">GS1 公司前缀（6–12 位纯数字）。</param>
    /// <param name="itemReference">商品参考位（纯数字，总长由 partition 决定，不足左补 0）。</param>
    /// <param name="serial">序列号（1 ~ <c>2^38-1</c>）。</param>
    /// <returns>24 位大写 hex 字符串。</returns>
    /// <exception cref="ArgumentException">公司前缀位数非 6–12，或任一字段超出该分区可表示范围。</exception>
    public static string Encode(string companyPrefix, string itemReference, ulong serial)
    {
        // The prefix length picks the partition. For example, a 7-digit prefix gives partition 5,
        // with 24 company bits and 20 item bits.
        var prefix = NormalizeDigits(companyPrefix, "公司前缀");

        // 公司前缀 6–12 位时分区恰好是 0–6：公司前缀位数 + 分区号 = 12。
        var (partition, companyBits, itemBits) = Partitions[PartitionOf(prefix.Length)];

        // 商品参考由 1 位指示位 + 调用方提供的商品参考组成，与公司前缀合占 13 位数字总宽。
        var itemWidth = 13 - prefix.Length;
        // With a 7-digit prefix, the item reference is 6 digits: the indicator plus 5 more.
        // Anything longer is rejected rather than truncated.
        var item = NormalizeDigits(itemReference, "商品参考");
        if (item.Length > itemWidth)
        {
            throw new ArgumentException(
                $"商品参考应为 {itemWidth} 位（当前 {item.Length} 位）。", nameof(itemReference));
        }

        // Left-padding keeps the numeric value, so "12" at width 6 becomes "000012".
        item = item.PadLeft(itemWidth, '0');

        var companyValue = ulong.Parse(prefix, CultureInfo.InvariantCulture);
        var itemValue = ulong.Parse(item, CultureInfo.InvariantCulture);

        if (companyValue >= (1UL << companyBits))
        {
            throw new ArgumentException("公司前缀超出该分区可表示的范围。", nameof(companyPrefix));
        }

        if (itemValue >= (1UL << itemBits))
        {
            throw new ArgumentException("商品参考超出该分区可表示的范围。", nameof(itemReference));
        }

        // Zero is rejected as well as anything wider than 38 bits.
        if (serial == 0 || serial > SerialMask)
        {
            throw new ArgumentOutOfRangeException(
                nameof(serial), serial, "序列号必须在 1 ~ 2^38-1 之间。");
        }

        // 字段布局（高→低）：Header 8 | Filter 3 | Partition 3 | CompanyPrefix | ItemReference | Serial 38。
        UInt128 bits =
              ((UInt128)Header << (3 + 3 + 44 + SerialBits))
            | ((UInt128)FilterRetailItem << (3 + 44 + SerialBits))
            | ((UInt128)partition << (44 + SerialBits))
            | ((UInt128)companyValue << (44 - companyBits + SerialBits))
            | ((UInt128)itemValue << SerialBits)
            | (UInt128)(serial & SerialMask);

        // 8+3+3+44+38 = 96 bits, which prints as exactly 24 uppercase hex digits. Because of the
        // header, the result always starts with "30".
        return bits.ToString("X24", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 从 GTIN-14（14 位）+ 公司前缀编码 SGTIN-96。
    /// <para>
    /// GTIN-14 第 1 位是指示位，第 2–13 位是公司前缀 + 商品参考，
    /// 第 14 位是 GTIN-14 校验位（不参与 EPC 编码）。
    /// 指示位放在商品参考最前，与公司前缀之后的剩余位一起作为商品参考送入 <see cref="Encode"/>。
    /// </para>
    /// </summary>
    /// <param name="gtin14">GTIN-14 <b>数字</b>串（14 位），调用方负责从条码扫描拿到。
    /// 本方法<b>不</b>解码 Code 128 / GS1-128 条码本身，也不剥离 Application Identifier
    /// <c>(01)</c>。若扫码枪/读取逻辑带回的是条码字符串或 <c>(01)...</c> 形式，需先自行
    /// 解码，否则会因长度<c>≠14</c>失败或编码出错误 EPC。</param>
    /// <param name="companyPrefix">GS1 公司前缀（6–12 位数字）。</param>
    /// <param name="serial">序列号。</param>
    public static string EncodeFromGtin(string gtin14, string companyPrefix, ulong serial)
    {
        var gtin = NormalizeDigits(gtin14, "GTIN");
        // Checked after trimming. Non-digits were already rejected, so only the length can fail
        // here.
        if (gtin.Length != 14)
        {
            throw new ArgumentException("GTIN 必须是 14 位（含校验位）。", nameof(gtin14));
        }

        var prefix = NormalizeDigits(companyPrefix, "公司前缀");

        // gtin14 第 1 位是指示位 + 第 2 起就是公司前缀
        if (gtin.Substring(1, prefix.Length) != prefix)
        {
            throw new ArgumentException(
                "GTIN 的第 2 位起必须与公司前缀一致。", nameof(companyPrefix));
        }

        // 商品参考 = 指示位 + 公司前缀之后、校验位之前的剩余位。
        var item = gtin[0] + gtin.Substring(1 + prefix.Length, 12 - prefix.Length);

        // Example: GTIN 10614141000019 with prefix 0614141 gives item "100001". That is indicator
        // 1 followed by 00001, and check digit 9 is dropped. The prefix length is checked later,
        // inside Encode.
        return Encode(prefix, item, serial);
    }

    /// <summary>把 EPC 标准化为「全大写十六进制、去空格 / 连字符」，与回读值比对时使用。</summary>
    public static string NormalizeEpc(string? epc)
    {
        // Null becomes empty. Spaces and hyphens are removed anywhere in the string, and other
        // whitespace only at the ends.
        return (epc ?? string.Empty)
            .Replace(" ", string.Empty)
            .Replace("-", string.Empty)
            .Trim()
            .ToUpperInvariant();
    }

    /// <summary>判断一段字符串是否为偶数长度的合法 hex（2–64 字符）。</summary>
    public static bool IsHex(string epc)
    {
        // Each byte is two hex digits, so odd lengths fail. 64 characters is the 256-bit upper
        // bound.
        if (epc.Length < 2 || epc.Length > 64 || (epc.Length % 2) != 0)
        {
            return false;
        }

        foreach (var ch in epc)
        {
            // Accepts lowercase as well, so normalize first if the result is compared as text.
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>按 SGTIN-96 规范（TDS 1.x）：公司前缀 6–12 位对应分区 0–6。</summary>
    private static int PartitionOf(int companyPrefixDigits) => companyPrefixDigits switch
    {
        12 => 0,
        11 => 1,
        10 => 2,
        9 => 3,
        8 => 4,
        7 => 5,
        6 => 6,
        _ => throw new ArgumentException("公司前缀必须是 6–12 位数字。", nameof(companyPrefixDigits)),
    };

    /// <summary>去空格并校验纯数字；空 / 全空格 / 含非数字都抛 <see cref="ArgumentException"/>。</summary>
    private static string NormalizeDigits(string value, string fieldName)
    {
        // Null is treated the same as empty and reported as empty.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException(fieldName + "不能为空。", fieldName);
        }

        foreach (var ch in trimmed)
        {
            // Only ASCII 0–9 pass, so full-width or other Unicode digits never reach ulong.Parse.
            if (ch is < '0' or > '9')
            {
                throw new ArgumentException(fieldName + "只能包含数字。", fieldName);
            }
        }

        return trimmed;
    }
}
