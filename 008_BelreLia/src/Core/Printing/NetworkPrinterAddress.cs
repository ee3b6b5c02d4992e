using System.Globalization;

namespace BelreLia.Core.Printing;

/// <summary>
/// A raw-TCP print destination — a host and port.
/// <para>
/// This is the one definition of the <c>tcp://</c> printer id format. Everything that
/// builds or reads one should go through it, so a bare <c>host:port</c> or a malformed id is
/// handled the same way everywhere and never reaches a strict <c>Uri</c> parser.
/// </para>
/// <para>
/// <c>tcp://</c> is not a web scheme: it is what makes a saved entry in the printer list
/// unambiguous against anything a USB or Bluetooth printer could be called, and it leaves room
/// for future transports in the same list.
/// </para>
/// </summary>
public readonly record struct NetworkPrinterAddress(string Host, int Port)
{
    /// <summary>The well-known raw printing port. A default only: a printer may answer on another.</summary>
    public const int DefaultPort = 9100;

    private const string Scheme = "tcp://";

    /// <summary>The canonical printer id: <c>tcp://host:port</c>.</summary>
    public string ToDeviceId() => $"{Scheme}{Host}:{Port}";

    /// <summary>Bare <c>host:port</c> — for display, and as the manual-add inputs' value.</summary>
    public override string ToString() => $"{Host}:{Port}";

    /// <summary>Whether an id names the TCP transport, so dispatch can route to it.</summary>
    public static bool IsDeviceId(string? deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId) && deviceId.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses either form an operator (or a saved setting) may write: with or without the
    /// <c>tcp://</c> prefix, with the port defaulting to <see cref="DefaultPort"/> when
    /// omitted. A port that is present but out of range is <b>rejected</b>, not clamped — a
    /// silent substitution would send the label to a port the operator did not type.
    /// </summary>
    /// <remarks>
    /// Deliberately not <see cref="Uri.TryCreate(string, UriKind, out Uri?)"/>: a bare
    /// <c>host:port</c> (the manual-add placeholder, and a plausible paste) is a parse
    /// failure for that parser.
    /// </remarks>
    public static bool TryParse(string? raw, out NetworkPrinterAddress address)
    {
        // The out value is default on every failure path.
        address = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var text = raw.Trim();
        if (text.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            text = text[Scheme.Length..].Trim();
        }

        string host;
        var port = DefaultPort;
        // The port is whatever follows the last colon. "host:abc" and "host:" fail rather than
        // falling back to 9100.
        var colon = text.LastIndexOf(':');
        if (colon >= 0)
        {
            // IPv4 and host names only: there is no bracketed IPv6 form here.
            host = text[..colon].Trim();
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
                || port is <= 0 or > 65535)
            {
                return false;
            }
        }
        else
        {
            host = text;
        }

        // Whitespace and '/' are rejected, so a path or a mistyped "tcp:/" never becomes a host
        // name.
        if (host.Length == 0 || host.Any(c => char.IsWhiteSpace(c) || c == '/'))
        {
            return false;
        }

        address = new NetworkPrinterAddress(host, port);
        return true;
    }

    /// <summary>
    /// Parses a printer <i>id</i>. Stricter than <see cref="TryParse"/>: a stored id always
    /// carries its prefix, so a bare <c>host:port</c> here is not an id at all.
    /// </summary>
    public static bool TryParseDeviceId(string? deviceId, out NetworkPrinterAddress address)
    {
        address = default;
        return IsDeviceId(deviceId) && TryParse(deviceId, out address);
    }
}
