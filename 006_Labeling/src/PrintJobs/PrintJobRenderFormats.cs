namespace Labeling.PrintJobs;

/// <summary>
/// 打印作业渲染格式标识。
///
/// png 表示后端在服务端渲染 PNG；
/// zpl 表示后端在服务端把模板翻译成 ZPL（桌面端直接走 RAW 发送）。
/// </summary>
public static class PrintJobRenderFormats
{
    public const string Png = "png";

    /// <summary>
    /// Lowercase values. The agent sends zpl output straight to the printer.
    /// </summary>
    public const string Zpl = "zpl";
}
