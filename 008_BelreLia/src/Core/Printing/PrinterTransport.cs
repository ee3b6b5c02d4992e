/*
 * Defines the found-device record, the contract each platform's printer connection implements, and
 * a static slot holding the connection in use. Send results are strings, with empty meaning
 * success. Until a platform assigns its own transport, the slot holds a stub that reports no
 * support.
 */
namespace BelreLia.Core.Printing;

/// <summary>
/// 发现到的打印机。Id 随平台而定，例如蓝牙 MAC 或串口端口名。
/// </summary>
public sealed record PrinterDevice(string Id, string Name, bool Paired);

/// <summary>
/// 与打印机通信。不同机型的区别只在指令编码（见 <see cref="PrinterLanguage"/>），连接层共用。
/// </summary>
public interface IPrinterTransport
{
    /// <summary>当前设备是否有可用的蓝牙/串口适配器。</summary>
    bool IsSupported { get; }

    /// <summary>设置页上显示的连接方式名称。</summary>
    string Kind { get; }

    /// <summary>已知的设备列表。</summary>
    IReadOnlyList<PrinterDevice> GetKnown();

    /// <summary>主动搜索一轮，最长持续 <paramref name="timeout"/>。</summary>
    Task<IReadOnlyList<PrinterDevice>> ScanAsync(TimeSpan timeout, CancellationToken ct);

    /// <summary>申请搜索/连接所需的运行时权限，返回是否已授予。</summary>
    Task<bool> EnsurePermissionsAsync();

    /// <summary>把指令发往设备；返回空字符串表示成功，否则为可读的失败原因。</summary>
    Task<string> SendAsync(string deviceId, byte[] payload, CancellationToken ct);

    /// <summary>此通道能否向该设备发送；默认总是可以。</summary>
    bool CanSend(string deviceId) => true;
}

/// <summary>不具备打印机功能的实现：平台没有蓝牙/串口，或尚处于实验性构形。</summary>
public sealed class NullPrinterTransport : IPrinterTransport
{
    /// <summary>
    /// Every member reports failure or emptiness, so callers take their normal no-printer path;
    /// CanSend keeps the interface default of true, and sending then returns the fixed message.
    /// </summary>
    public bool IsSupported => false;
    public string Kind => "蓝牙";

    public IReadOnlyList<PrinterDevice> GetKnown() => [];

    public Task<IReadOnlyList<PrinterDevice>> ScanAsync(TimeSpan timeout, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<PrinterDevice>>([]);

    public Task<bool> EnsurePermissionsAsync() => Task.FromResult(false);

    public Task<string> SendAsync(string deviceId, byte[] payload, CancellationToken ct)
        => Task.FromResult("当前平台不支持打印机。");
}

/// <summary>
/// 当前进程所用的打印机通道。各平台在入口处赋入自己的实现；
/// 未赋值时保留默认的 <see cref="NullPrinterTransport"/>。
/// </summary>
public static class PrinterTransport
{
    /// <summary>
    /// Assigned once at startup by the platform entry point; until then every caller sees the stub.
    /// </summary>
    public static IPrinterTransport Current { get; set; } = new NullPrinterTransport();
}
