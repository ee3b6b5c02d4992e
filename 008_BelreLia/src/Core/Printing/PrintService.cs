/*
 * Defines the direct-printing abstraction: listing printers, showing an options dialog, and
 * printing one bitmap page, which returns null on success or a user-facing message on failure. A
 * static holder exposes the active implementation through a settable property. It starts as the
 * null implementation, so callers check IsSupported before offering printing, and a platform layer
 * replaces Current to enable it.
 */
namespace BelreLia.Core.Printing;

using Avalonia.Media.Imaging;

/// <summary>系统中的一台打印机：名称以及是否为默认打印机。</summary>
public sealed record PrinterInfo(string Name, bool IsDefault);

/// <summary>打印配置：目标打印机名与份数。</summary>
public sealed record PrintJobOptions(string PrinterName, int Copies);

/// <summary>平台的直接打印能力：列出打印机、询问打印选项、打印一页位图。</summary>
public interface IPrintService
{
    bool IsSupported { get; }

    IReadOnlyList<PrinterInfo> GetPrinters();

    /// <summary>弹出系统打印对话框；取消时返回 null。</summary>
    PrintJobOptions? AskPrintOptions(IntPtr ownerHandle, string documentName);

    /// <summary>成功返回 null，失败返回给用户看的消息。</summary>
    string? Print(Bitmap page, double widthMm, double heightMm, string printerName, int copies);
}

/// <summary>打印能力的空实现，用于无打印栈的平台。</summary>
public sealed class NullPrintService : IPrintService
{
    public bool IsSupported => false;

    public IReadOnlyList<PrinterInfo> GetPrinters() => Array.Empty<PrinterInfo>();

    public PrintJobOptions? AskPrintOptions(IntPtr ownerHandle, string documentName) => null;

    /// <summary>
    /// Always returns a message, which under the interface contract means failure, so users on an
    /// unsupported platform are pointed to export instead.
    /// </summary>
    public string? Print(Bitmap page, double widthMm, double heightMm, string printerName, int copies)
        => "当前平台不支持直接打印，请改用「导出」。";
}

/// <summary>全局打印能力的访问入口：平台实现通过 <see cref="Current"/> 提供。</summary>
public static class PrintService
{
    /// <summary>当前打印实现，默认是 <see cref="NullPrintService"/>。</summary>
    public static IPrintService Current { get; set; } = new NullPrintService();

    /// <summary>当前平台是否支持直接打印。</summary>
    public static bool IsSupported => Current.IsSupported;
}
