/*
 * Splits an RDP address into host and port, falling back to 3389 whenever no port from 1 to 65535
 * can be read.
 */
namespace RemoteConnections.Core.Rdp;

using System.Globalization;

/// <summary>The "address" part of an RDP connection: "host", "host:port" or "[host]:port".</summary>
public static class RdpAddress
{
    public const int DefaultPort = 3389;

    public static (string Host, int Port) Parse(string address)
    {
        var a = address.Trim();
        if (a.StartsWith('['))
        {
            var end = a.IndexOf(']');
            if (end > 0)
                return (a[1..end], end + 2 < a.Length && a[end + 1] == ':'
                    && int.TryParse(a[(end + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536 ? p : DefaultPort);
        }
        var colon = a.LastIndexOf(':');
        // Requiring a single colon keeps bare IPv6 hosts whole: "fe80::1" yields ("fe80::1",
        // 3389), while "srv:3390" yields ("srv", 3390).
        if (colon > 0 && a.IndexOf(':') == colon &&
            int.TryParse(a[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536)
            return (a[..colon], port);
        return (a, DefaultPort);
    }
}
