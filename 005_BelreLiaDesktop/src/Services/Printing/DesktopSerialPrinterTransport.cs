/*
 * Serial-port printer transport. It lists COM ports and sends a prepared byte payload to one of
 * them. GetKnown combines the port names reported by SerialPort with a registry map of serial
 * devices, so that Bluetooth ports get a label. ScanAsync does no active discovery and returns the
 * same list. SendAsync opens a fresh port for every call at the configured baud rate and closes it
 * afterward. Errors come back as a message string instead of being thrown; null means the send
 * succeeded.
 */
using System.IO.Ports;
using BelreLia.Core.Printing;

namespace BelreLia.Desktop.Services.Printing;

/// <summary>
/// PrinterTransport 的桌面端实现：SerialPort 串口（USB-Serial / 蓝牙 COM）。
/// DeviceId = 系统串口名（如 "COM3"）。
/// 写入 → BaseStream.FlushAsync → 留时间让固件把缓冲喷出。
/// </summary>
public sealed class DesktopSerialPrinterTransport : IPrinterTransport
{
    public bool IsSupported => true;
    public string Kind => "串口";

    public IReadOnlyList<PrinterDevice> GetKnown()
    {
        // Hints are fetched first; an empty map only means no port gets the Bluetooth label.
        var hints = BluetoothPortHints();
        string[] all;
        try
        {
            all = SerialPort.GetPortNames();
        }
        catch (Exception)
        {
            // A failure while enumerating ports yields an empty device list instead of an
            // exception.
            return [];
        }

        // Blank names are dropped, duplicates differing only in case are merged, and the rest is
        // sorted. For example, COM3, com3 and COM1 become COM1 and COM3.
        return all
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(port =>
            {
                hints.TryGetValue(port, out var desc);
                // desc is the registry value name mapped to this port; a port missing from the map
                // leaves desc null and counts as not Bluetooth.
                var isBluetooth = desc?.Contains("Bth", StringComparison.OrdinalIgnoreCase) == true;
                var name = isBluetooth ? port + "（蓝牙串口）" : port;
                // The port name serves as the device id, and every port is reported as paired.
                return new PrinterDevice(port, name, Paired: true);
            })
            .ToArray();
    }

    public Task<IReadOnlyList<PrinterDevice>> ScanAsync(TimeSpan timeout, CancellationToken ct)
        => Task.FromResult(GetKnown());

    public Task<bool> EnsurePermissionsAsync() => Task.FromResult(true);

    public async Task<string?> SendAsync(string deviceId, byte[] payload, CancellationToken ct)
    {
        // The baud rate is read on every send, so a change in PrinterConfig applies to the next
        // call.
        var baud = PrinterConfig.BaudRate;

        SerialPort? port = null;
        try
        {
            // The port is fixed at 8 data bits, no parity, one stop bit and no handshake, with
            // 8-second read and write timeouts.
            port = new SerialPort(deviceId, baud, Parity.None, 8, StopBits.One)
            {
                WriteTimeout = 8000,
                ReadTimeout = 8000,
                Handshake = Handshake.None,
            };
            port.Open();

            // 异步写整块，再 Flush；末尾多停 0.4s 兜底（标签机进纸/冲刷有延迟）。
            await port.BaseStream.WriteAsync(payload, 0, payload.Length, ct).ConfigureAwait(true);
            await port.BaseStream.FlushAsync(ct).ConfigureAwait(true);
            // A cancellation during this delay throws inside the try; the general catch turns it
            // into a failure message instead of letting it propagate.
            await Task.Delay(400, ct).ConfigureAwait(true);
            return null;
        }
        catch (Exception ex)
        {
            return $"串口发送失败（{deviceId} @ {baud}）：{ex.Message}";
        }
        finally
        {
            // Errors from Close are ignored so that Dispose still runs.
            try { if (port is { IsOpen: true }) port.Close(); } catch (Exception) { }
            port?.Dispose();
        }
    }

    /// <summary>端口→注册表设备名 映射，用于识别蓝牙串口；查询失败返回空。</summary>
    private static Dictionary<string, string> BluetoothPortHints()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return map;
        try
        {
            // Under SERIALCOMM each value name is a device name and each value is a port name; the
            // loop inverts this into a port-to-device map.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key is null) return map;
            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is string port && !string.IsNullOrWhiteSpace(port)) map[port] = name;
            }
        }
        catch (Exception) { }
        return map;
    }
}
