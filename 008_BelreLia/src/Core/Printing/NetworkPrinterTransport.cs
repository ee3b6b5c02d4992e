using System.Net.Sockets;

namespace BelreLia.Core.Printing;

/// <summary>
/// Sends a print job over a raw TCP socket.
/// <para>
/// A label printer in a printing house or a warehouse sits on the local LAN, so this is the
/// transport that spans platforms with no vendor SDK and no driver stack.
/// </para>
/// <para>
/// The known printers are the operator's own saved list (<see cref="PrinterConfig.NetworkPrinters"/>);
/// there is no network discovery. <c>TcpClient.ConnectAsync</c> resolves a name, so an
/// IP address or a hostname both work.
/// </para>
/// </summary>
public sealed class NetworkPrinterTransport : IPrinterTransport
{
    /// <summary>
    /// How long name resolution plus connect is allowed to take. A LAN address that has not
    /// answered in six seconds is not slow, it is unreachable, and the caller gets an error
    /// message instead of waiting.
    /// </summary>
    private const int ConnectTimeoutMs = 6000;

    /// <summary>
    /// How long to let a job finish reaching the printer's own buffer before closing the
    /// socket, so the last packet of a label is not cut off. A short, bounded pause.
    /// </summary>
    private const int DrainDelayMs = 200;

    /// <inheritdoc />
    public bool IsSupported => !OperatingSystem.IsBrowser();

    /// <inheritdoc />
    public string Kind => "网络";

    /// <inheritdoc />
    public IReadOnlyList<PrinterDevice> GetKnown() =>
        PrinterConfig.NetworkPrinters
            .Select(address => new PrinterDevice(address.ToDeviceId(), address.ToString(), Paired: true))
            .ToArray();

    /// <inheritdoc />
    /// <remarks>
    /// A socket is addressed by host, so there is nothing to discover — and this returns
    /// instantly.
    /// </remarks>
    public Task<IReadOnlyList<PrinterDevice>> ScanAsync(TimeSpan timeout, CancellationToken ct) =>
        Task.FromResult(GetKnown());

    /// <inheritdoc />
    public Task<bool> EnsurePermissionsAsync() => Task.FromResult(true);

    /// <inheritdoc />
    public bool CanSend(string? deviceId) => NetworkPrinterAddress.IsDeviceId(deviceId);

    /// <inheritdoc />
    public async Task<string?> SendAsync(string deviceId, byte[] payload, CancellationToken ct)
    {
        if (!NetworkPrinterAddress.TryParseDeviceId(deviceId, out var address))
        {
            return "无效的网络打印机地址：" + deviceId;
        }

        try
        {
            // Disposal closes the socket on every path, which happens only after the drain delay.
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout token is passed only to ConnectAsync, so the six seconds bound
            // resolution and connect but not the write.
            timeout.CancelAfter(ConnectTimeoutMs);

            await client.ConnectAsync(address.Host, address.Port, timeout.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            // Write and flush use only the caller's token. A stalled write waits until the caller
            // cancels.
            await stream.WriteAsync(payload, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);

            // Give the printer's own buffer time to take the last packet before the socket
            // is closed.
            await Task.Delay(DrainDelayMs, ct).ConfigureAwait(false);
            // Null is the success result.
            return null;
        }
        catch (OperationCanceledException)
        {
            // Tells a caller cancel apart from the connect timeout. A cancel during the drain
            // delay also reports "cancelled", even after every byte was written.
            return ct.IsCancellationRequested
                ? "已取消。"
                : $"连接 {address.Host}:{address.Port} 超时。";
        }
        catch (Exception ex)
        {
            // Any other failure, including name resolution or a refused connection, becomes a
            // message instead of an exception.
            return $"网络打印失败（{address.Host}:{address.Port}）：{ex.Message}";
        }
    }
}
