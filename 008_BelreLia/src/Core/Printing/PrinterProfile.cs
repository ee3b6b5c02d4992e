/*
 * Describes one configured printer: how to reach it, which command language it speaks, and at what
 * resolution. The defaults are a serial connection at 9600 baud and 300 dpi.
 */
namespace BelreLia.Core.Printing;

/// <summary>打印机的连接方式。配置里按名称保存。</summary>
public enum PrinterConnectionKind
{
    /// <summary>操作系统的打印队列。</summary>
    System,
    Usb,
    Serial,
    Bluetooth,
    Network,
}

/// <summary>一台已配置打印机的连接与语言设定。</summary>
public sealed record PrinterProfile
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public PrinterConnectionKind Kind { get; init; } = PrinterConnectionKind.Serial;

    /// <summary>
    /// Stored as entered; TransportDeviceId below derives the value actually used to connect.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    public PrinterLanguage Language { get; init; }

    public int BaudRate { get; init; } = 9600;

    public int Dpi { get; init; } = 300;

    public bool IsDefault { get; init; }

    /// <summary>实际用于连接的设备标识：网络打印机的地址能解析时取规范形式，否则原样返回 <see cref="DeviceId"/>。</summary>
    public string TransportDeviceId
        => Kind == PrinterConnectionKind.Network && NetworkPrinterAddress.TryParse(DeviceId, out var address)
            ? address.ToDeviceId()
            : DeviceId;
}
