/*
 * Maps PrinterLanguage values to dropdown labels and short tile names, and turns stored text back
 * into values. PrinterConfig uses Parse when reading languages from preferences.
 */
namespace BelreLia.Core.Printing;

/// <summary>
/// 打印机指令语言静态目录，供「打印机配置」页下拉选择使用。
/// </summary>
public static class PrinterLanguages
{
    /// <summary>全部可选语言，按界面显示顺序排列；由各页下拉绑定。</summary>
    public static readonly (string Label, PrinterLanguage Value)[] All =
    [
        ("ZPL（通用标签指令）", PrinterLanguage.Zpl),
        ("TSPL（热敏标签机）", PrinterLanguage.Tspl),
        ("CPCL（移动打印机）", PrinterLanguage.Cpcl),
        ("ESC/POS（小票机）", PrinterLanguage.EscPos),
    ];

    /// <summary>取某种语言的显示名称；未登记时退回枚举名称本身。</summary>
    public static string LabelOf(PrinterLanguage language)
    {
        // A linear search over the four entries, so a label comes from the first entry whose value
        // matches.
        foreach (var entry in All)
        {
            if (entry.Value == language) { return entry.Label; }
        }
        return language.ToString();
    }

    /// <summary>把持久化的名称还原成语言，识别不出时退回 <paramref name="fallback"/>。</summary>
    public static PrinterLanguage Parse(string? name, PrinterLanguage fallback = PrinterLanguage.Zpl)
    {
        // Matching ignores case; null, empty or unknown text returns the fallback, which is ZPL
        // unless one is given.
        return System.Enum.TryParse<PrinterLanguage>(name, ignoreCase: true, out var language)
            ? language
            : fallback;
    }

    /// <summary>概览用的极简叫法（与下拉标签区分：磁贴空间有限，列表里只需指令名）。</summary>
    public static string ShortName(PrinterLanguage language)
    {
        // Values without an arm show their enum name.
        return language switch
        {
            PrinterLanguage.Zpl => "ZPL",
            PrinterLanguage.Tspl => "TSPL",
            PrinterLanguage.Cpcl => "CPCL",
            PrinterLanguage.EscPos => "ESC/POS",
            _ => language.ToString(),
        };
    }
}
