/*
 * Describes one SSH port forward and maps its type to and from lower-case names. It checks that
 * its ports and names can go on an ssh command line, and formats it as text. IsUsable builds on
 * IsPort and IsName, and ListenAddress and ToString work from the trimmed bind address.
 */
using System.Globalization;

namespace RemoteConnections.Core;

// An SSH port forward: local, remote or dynamic.
public sealed record PortForward(
    PortForwardType Type, int ListenPort, string DestinationHost = "", int DestinationPort = 0, string BindAddress = "")
{
    // Anything but remote or dynamic is written as local.
    public static string TypeName(PortForwardType type) => type switch
    {
        PortForwardType.Remote => "remote",
        PortForwardType.Dynamic => "dynamic",
        _ => "local",
    };

    /// <summary>
    /// " Remote " gives Remote, and any unknown name gives null.
    /// </summary>
    public static PortForwardType? ParseType(string name) => name.Trim().ToLowerInvariant() switch
    {
        "local" => PortForwardType.Local,
        "remote" => PortForwardType.Remote,
        "dynamic" => PortForwardType.Dynamic,
        _ => null,
    };

    public static bool IsPort(int port) => port is > 0 and <= 65535;

    // A name goes on an ssh command line: no leading '-', no whitespace or control characters, and no '/'
    // or '@'.
    public static bool IsName(string name) =>
        name.Length > 0 && !name.StartsWith('-') && !name.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '/' or '@');

    /// <summary>
    /// A dynamic forward needs only a listen port and an optional bind name; local and remote
    /// forwards also need a usable destination host and port.
    /// </summary>
    public bool IsUsable => IsPort(ListenPort)
        && (BindAddress.Trim().Length == 0 || IsName(BindAddress.Trim()))
        && (Type == PortForwardType.Dynamic || IsName(DestinationHost.Trim()) && IsPort(DestinationPort));

    public string ListenAddress => BindAddress.Trim() switch
    {
        "" => Type == PortForwardType.Remote ? "localhost" : "127.0.0.1",
        "*" => "0.0.0.0",
        { } bind => bind.Trim('[', ']'),
    };

    public override string ToString()
    {
        var bind = (BindAddress.Trim().Length > 0 ? BindAddress.Trim() + ":" : "")
            + ListenPort.ToString(CultureInfo.InvariantCulture);
        if (Type == PortForwardType.Dynamic) return TypeName(Type) + " " + bind;
        return $"{TypeName(Type)} {bind} -> {DestinationHost.Trim()}:{DestinationPort.ToString(CultureInfo.InvariantCulture)}";
    }
}
