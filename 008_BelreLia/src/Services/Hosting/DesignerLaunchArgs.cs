/*
 * Holds the designer launch request parsed from the command line in static properties: a ticket, a
 * label id or category, a label name, a mode, an auto-print flag and print data pairs.
 * HasLaunchIntent tells whether a ticket or any label target was given, and Clear empties
 * everything before a new parse.
 */
using System.Collections.Generic;

namespace BelreLia.Services.Hosting;

//
// 命令行参数（BelreLia.exe --designer）承载的启动意图：
//       --label <Guid 或分类>         标签 ID；不是 Guid 时按业务分类处理
//       --category <业务分类标签>     业务分类
//       --name <名称>                 标签名称
//       --data  "k=v;k2=v2"          印刷数据（覆盖同名字段）
//       --mode   <模式>               打开模式
//       --auto-print                 自动打印
//       --ticket <Base64>            服务器下发的载荷
//
public static class DesignerLaunchArgs
{
    public static string? Ticket { get; set; }
    public static Guid? LabelId { get; set; }
    public static string? LabelCategory { get; set; }
    public static string? LabelName { get; set; }
    /// <summary>
    /// Keys compare ignoring case, so a later pair for code overwrites one for CODE.
    /// </summary>
    public static Dictionary<string, string?> Data { get; } = new(StringComparer.OrdinalIgnoreCase);
    public static string? Mode { get; set; }
    public static bool AutoPrint { get; set; }

    /// <summary>
    /// Mode, data and auto-print on their own do not count as an intent.
    /// </summary>
    public static bool HasLaunchIntent =>
        !string.IsNullOrWhiteSpace(Ticket)
        || LabelId.HasValue
        || !string.IsNullOrWhiteSpace(LabelCategory)
        || !string.IsNullOrWhiteSpace(LabelName);

    public static void Clear()
    {
        Ticket = null;
        LabelId = null;
        LabelCategory = null;
        LabelName = null;
        Data.Clear();
        Mode = null;
        AutoPrint = false;
    }

    /// <summary>解析命令行（含 argv[0]）；不识别的参数一律忽略，与 agent 解析风格一致。</summary>
    public static void Parse(string[] args)
    {
        // Parse does not clear earlier values, and Data keeps earlier pairs until Clear is called.
        if (args is null || args.Length == 0) return;
        for (int i = 0; i < args.Length; i++)
        {
            var key = args[i];
            switch (key)
            {
                case "--ticket":
                    Ticket = NextArg(args, ref i);
                    break;

                case "--label":
                {
                    var v = NextArg(args, ref i);
                    // A value that is not a Guid, e.g. --label shipping, becomes the category; a
                    // missing value sets LabelCategory to null.
                    if (Guid.TryParse(v, out var g))
                        LabelId = g;
                    else
                        LabelCategory = v;
                    break;
                }

                // Whichever of --label and --category comes last sets the category.
                case "--category":
                    LabelCategory = NextArg(args, ref i);
                    break;

                case "--name":
                    LabelName = NextArg(args, ref i);
                    break;

                case "--data":
                {
                    var pairs = BelreLia.Core.Integration.PrintingIntegration.ParseParameters(NextArg(args, ref i));
                    // Pairs from several --data flags add up, and a repeated key keeps its last
                    // value.
                    foreach (var (k, v) in pairs)
                        Data[k] = v;
                    break;
                }

                case "--mode":
                    Mode = NextArg(args, ref i);
                    break;

                case "--auto-print":
                    AutoPrint = true;
                    break;
            }
        }
    }

    private static string? NextArg(string[] args, ref int index)
        => index + 1 < args.Length ? args[++index] : null;
}
