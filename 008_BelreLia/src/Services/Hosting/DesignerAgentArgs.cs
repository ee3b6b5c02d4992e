/*
 * Holds the agent-mode settings read from the command line in static properties with fixed
 * defaults. Parse fills them in, Clear restores the defaults, and IsRunnable requires both the
 * agent flag and a non-blank key.
 */
namespace BelreLia.Services.Hosting;

//
// 命令行参数（BelreLia --agent ...）承载的无界面代理模式；与 DesignerLaunchArgs
// 同一思路，启动时一次性写入、此后只读。
//
// 代理模式参数：
//   --agent                 进入代理模式（不建窗口）
//   --api-key <密钥>         客户接入密钥（ldp_…），必填
//   --agent-name <名称>      代理标识，缺省机器名
//   --interval <秒>          轮询间隔，默认 5
//   --max <条数>             单次最多领取，默认 10
//   --printer <打印机名>      指定打印机（任务没带打印机时由它接收）
//   --once                  只接领一轮就退出
//
public static class DesignerAgentArgs
{
    public const string Usage =
        "静默打印代理用法：\n" +
        "  --agent                 进入静默代理模式（无界面）\n" +
        "  --api-key <密钥>         客户接入密钥（ldp_…，必填）\n" +
        "  --agent-name <名称>      代理标识（默认机器名）\n" +
        "  --interval <秒>          轮询间隔（默认 5）\n" +
        "  --max <条数>             单次最多领取（默认 10）\n" +
        "  --printer <打印机名>      指定打印机（任务自带打印机时以任务为准）\n" +
        "  --once                  只跑一轮就退出\n";

    public static bool Enabled { get; set; }
    public static string? ApiKey { get; set; }
    public static string? AgentName { get; set; }
    public static int IntervalSeconds { get; set; } = 5;
    public static int MaxCount { get; set; } = 10;
    public static string? PrinterName { get; set; }
    public static bool Once { get; set; }
    public static bool WantsHelp { get; set; }

    /// <summary>是否具备最小可运行条件（开了代理但没密钥时不该往下走）。</summary>
    public static bool IsRunnable => Enabled && !string.IsNullOrWhiteSpace(ApiKey);

    public static void Clear()
    {
        Enabled = false;
        ApiKey = null;
        AgentName = null;
        IntervalSeconds = 5;
        MaxCount = 10;
        PrinterName = null;
        Once = false;
        WantsHelp = false;
    }

    /// <summary>解析命令行（含 argv[0]）；不识别的参数一律忽略。</summary>
    public static void Parse(string[] args)
    {
        // Parse does not reset values first; call Clear to start again from the defaults.
        if (args is null || args.Length == 0) return;
        for (int i = 0; i < args.Length; i++)
        {
            // Flags match exactly and are case-sensitive, and a repeated flag overwrites the
            // earlier value.
            switch (args[i])
            {
                case "--agent":
                    Enabled = true;
                    break;
                case "--api-key":
                    ApiKey = NextArg(args, ref i);
                    break;
                case "--agent-name":
                    AgentName = NextArg(args, ref i);
                    break;
                // The guard consumes the next argument even when it fails, so --interval 0 or
                // --interval x drops that value and keeps the previous interval.
                case "--interval" when int.TryParse(NextArg(args, ref i), out var interval) && interval > 0:
                    IntervalSeconds = interval;
                    break;
                case "--max" when int.TryParse(NextArg(args, ref i), out var max) && max > 0:
                    // Values above 200 are capped, e.g. --max 500 gives 200; zero and negative
                    // values are dropped, as with the interval.
                    MaxCount = Math.Clamp(max, 1, 200);
                    break;
                case "--printer":
                    PrinterName = NextArg(args, ref i);
                    break;
                case "--once":
                    Once = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the next argument and steps past it, or returns null at the end without moving. The
    /// value is taken even if it is another flag, so --api-key --once sets the key to --once and
    /// leaves Once unset.
    /// </summary>
    private static string? NextArg(string[] args, ref int index)
        => index + 1 < args.Length ? args[++index] : null;
}
