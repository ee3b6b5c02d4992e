/*
 * Central registry of the fifteen barcode symbology keys, shared by label generation, image
 * reading and the admin page. Keys lists them in display order, ToZXing and FromZXing translate
 * between these keys and ZXing's BarcodeFormat, and DisplayName, Hint, IsKnown and
 * IsTwoDimensional answer questions about a single key. The lookups differ in tolerance:
 * DisplayName and IsKnown trim and ignore case, while ToZXing, Hint and IsTwoDimensional need the
 * exact spelling used in Keys. ToZXing sends any string it does not match, including "Code128"
 * itself, to CODE_128, so a differently cased key becomes Code 128.
 */
using ZXing;
using ZXing.Common;

namespace BelreLia.Core.Barcodes;

/// <summary>条码码制登记表（管理页展示 + 生成/识读共用的码制键）。</summary>
public static class BarcodeFormats
{
    /// <summary>支持的全部码制。</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "Code128", "Code39", "Code93", "Codabar", "ITF", "EAN13", "EAN8", "UPCA", "UPCE", "MSI", "Plessey",
        "QRCode", "DataMatrix", "PDF417", "Aztec",
    ];

    /// <summary>
    /// Keyed case-insensitively, so DisplayName resolves "qrcode" to "QR Code"; it covers the same
    /// fifteen keys as Keys.
    /// </summary>
    private static readonly Dictionary<string, string> DisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Code128"] = "Code 128",
        ["Code39"] = "Code 39",
        ["Code93"] = "Code 93",
        ["Codabar"] = "Codabar（库德巴）",
        ["ITF"] = "ITF-14（交叉二五码）",
        ["EAN13"] = "EAN-13",
        ["EAN8"] = "EAN-8",
        ["UPCA"] = "UPC-A",
        ["UPCE"] = "UPC-E",
        ["MSI"] = "MSI（Modified Plessey）",
        ["Plessey"] = "Plessey",
        ["QRCode"] = "QR Code",
        ["DataMatrix"] = "Data Matrix",
        ["PDF417"] = "PDF417",
        ["Aztec"] = "Aztec Code",
    };

    /// <summary>内部码制键 → ZXing 格式。</summary>
    public static BarcodeFormat ToZXing(string symbology) => symbology switch
    {
        "Code39" => BarcodeFormat.CODE_39,
        "Code93" => BarcodeFormat.CODE_93,
        "Codabar" => BarcodeFormat.CODABAR,
        "ITF" => BarcodeFormat.ITF,
        "EAN13" => BarcodeFormat.EAN_13,
        "EAN8" => BarcodeFormat.EAN_8,
        "UPCA" => BarcodeFormat.UPC_A,
        "UPCE" => BarcodeFormat.UPC_E,
        "MSI" => BarcodeFormat.MSI,
        "Plessey" => BarcodeFormat.PLESSEY,
        "QRCode" => BarcodeFormat.QR_CODE,
        "DataMatrix" => BarcodeFormat.DATA_MATRIX,
        "PDF417" => BarcodeFormat.PDF_417,
        "Aztec" => BarcodeFormat.AZTEC,
        _ => BarcodeFormat.CODE_128,
    };

    /// <summary>ZXing 格式 → 内部码制键；未登记的格式返回 null（识读结果里直接跳过）。</summary>
    public static string? FromZXing(BarcodeFormat format) => format switch
    {
        BarcodeFormat.CODE_128 => "Code128",
        BarcodeFormat.CODE_39 => "Code39",
        BarcodeFormat.CODE_93 => "Code93",
        BarcodeFormat.CODABAR => "Codabar",
        BarcodeFormat.ITF => "ITF",
        BarcodeFormat.EAN_13 => "EAN13",
        BarcodeFormat.EAN_8 => "EAN8",
        BarcodeFormat.UPC_A => "UPCA",
        BarcodeFormat.UPC_E => "UPCE",
        BarcodeFormat.MSI => "MSI",
        BarcodeFormat.PLESSEY => "Plessey",
        BarcodeFormat.QR_CODE => "QRCode",
        BarcodeFormat.DATA_MATRIX => "DataMatrix",
        BarcodeFormat.PDF_417 => "PDF417",
        BarcodeFormat.AZTEC => "Aztec",
        _ => null,
    };

    /// <summary>
    /// Exact, case-sensitive match with no trimming: "QRCode" counts as two-dimensional, but
    /// "qrcode" or " QRCode" returns false.
    /// </summary>
    public static bool IsTwoDimensional(string symbology) =>
        symbology is "QRCode" or "DataMatrix" or "PDF417" or "Aztec";

    /// <summary>界面显示名；未登记时返回去掉首尾空格的原键。</summary>
    public static string DisplayName(string symbology) =>
        string.IsNullOrWhiteSpace(symbology) ? string.Empty : DisplayNames.TryGetValue(symbology.Trim(), out var name) ? name : symbology.Trim();

    /// <summary>该码制的合法内容范围提示（管理页说明用）。</summary>
    public static string? Hint(string symbology) => symbology switch
    {
        "Code128" => "内容任意 ASCII",
        "Code39" => "仅 0-9 A-Z 与 - . $ / + %",
        "Code93" => "任意 ASCII，比 Code 39 紧凑",
        "Codabar" => "数字与 - $ : / . +，首尾补起止符",
        "ITF" => "仅数字，位数须为偶数",
        "EAN13" => "13 位数字，末位为校验位",
        "EAN8" => "8 位数字，末位为校验位",
        "UPCA" => "12 位数字，末位为校验位",
        "UPCE" => "6~8 位数字（含校验位）",
        "MSI" => "只支持数字",
        "Plessey" => "只支持 0-9 A-F",
        "QRCode" => "任意文本；纠错越高越抗污损",
        "DataMatrix" => "任意文本；比 QR 省面积",
        "PDF417" => "任意文本；适合长内容",
        "Aztec" => "任意文本；扫描角度容错好",
        _ => null,
    };

    /// <summary>
    /// Null, empty or whitespace-only input returns false before any trim; otherwise " ean13 "
    /// counts as known because of the trim and the case-insensitive comparison.
    /// </summary>
    public static bool IsKnown(string symbology)
        => !string.IsNullOrWhiteSpace(symbology) && Keys.Any(k => k.Equals(symbology.Trim(), StringComparison.OrdinalIgnoreCase));
}
