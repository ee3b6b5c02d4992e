namespace BelreLia.Core.Printing;

/// <summary>
/// A printer transport that dispatches to several transports, so one printer list can hold
/// printers on different interfaces and choosing one routes the job to the transport that owns
/// it.
/// <para>
/// Dispatch is by <i>device id</i>: each transport claims the ids it knows via
/// <see cref="IPrinterTransport.CanSend"/>. Ids are namespaced (for example
/// <c>tcp://host:port</c>), which is what makes a mixed printer list routable at all. The
/// device <i>name</i> is a label shown in the list and is not unique across transports, so it
/// must never be the dispatch key.
/// </para>
/// </summary>
public sealed class CompositePrinterTransport : IPrinterTransport
{
    private readonly IPrinterTransport _primary;
    private readonly IPrinterTransport[] _transports;

    /// <summary>
    /// Composes <paramref name="primary"/> with the extra transports. The primary's kind is the
    /// one this composite reports.
    /// </summary>
    public CompositePrinterTransport(IPrinterTransport primary, params IPrinterTransport[] extras)
    {
        _primary = primary;
        // The primary sits first in the array. SendAsync walks it reversed, so later extras are
        // asked before the primary.
        _transports = new[] { primary }.Concat(extras).ToArray();
    }

    /// <inheritdoc />
    public bool IsSupported => _transports.Any(t => t.IsSupported);

    /// <inheritdoc />
    /// <remarks>
    /// Names the primary transport's interface, not an extension's.
    /// </remarks>
    public string Kind => _primary.Kind;

    /// <inheritdoc />
    public IReadOnlyList<PrinterDevice> GetKnown()
    {
        var devices = new List<PrinterDevice>();
        // Ids compare case-insensitively. The first transport to list an id wins, so the primary's
        // entry is kept over an extra's duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var transport in _transports.Where(t => t.IsSupported))
        {
            foreach (var device in transport.GetKnown())
            {
                if (seen.Add(device.Id))
                {
                    devices.Add(device);
                }
            }
        }

        return devices;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PrinterDevice>> ScanAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Every transport scans at once, in a failure boundary of its own: one interface's scan
        // throwing must not empty the list of another.
        var lists = await Task.WhenAll(
            _transports.Where(t => t.IsSupported).ToArray().Select(async transport =>
            {
                try
                {
                    // Cancellation is not rethrown. The transport's saved list stands in, so a
                    // cancelled scan still returns devices.
                    return await transport.ScanAsync(timeout, ct).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    return transport.GetKnown();
                }
                catch (Exception)
                {
                    // A transport's scan is its own failure boundary: one interface's failure must
                    // not empty the list of the others'.
                    return transport.GetKnown();
                }
            })).ConfigureAwait(true);

        // Task.WhenAll keeps input order, so on duplicate ids the primary's device is the one
        // kept.
        var combined = new List<PrinterDevice>();
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var list in lists)
        {
            foreach (var device in list)
            {
                if (claimed.Add(device.Id))
                {
                    combined.Add(device);
                }
            }
        }

        return combined;
    }

    /// <inheritdoc />
    public async Task<bool> EnsurePermissionsAsync()
    {
        // Stops at the first transport that refuses. Transports after it are never asked.
        foreach (var transport in _transports.Where(t => t.IsSupported))
        {
            if (!await transport.EnsurePermissionsAsync().ConfigureAwait(true))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public async Task<string?> SendAsync(string deviceId, byte[] payload, CancellationToken ct)
    {
        // Try the transports newest-first: an extension that declares it knows the id is asked
        // before the primary.
        foreach (var transport in Enumerable.Reverse(_transports))
        {
            // An unsupported transport is skipped even if it claims the id.
            if (transport.IsSupported && transport.CanSend(deviceId))
            {
                // Whatever the transport returns is passed through unchanged. Null means sent;
                // text is the error message.
                return await transport.SendAsync(deviceId, payload, ct).ConfigureAwait(true);
            }
        }

        // Reached when no supported transport claims the id.
        return "没有可用的打印机通道。";
    }
}
