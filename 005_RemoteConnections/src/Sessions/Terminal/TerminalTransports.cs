using RemoteConnections.Core;

namespace RemoteConnections.Sessions.Terminal;

/// <summary>
/// Builds the transport for a <see cref="ConnectionType"/>: Telnet for Telnet connections, SSH
/// for every other.
/// </summary>
static class TerminalTransports
{
    /// <summary>
    /// Any type that is not Telnet gets SSH.
    /// </summary>
    public static ITerminalTransport Create(ConnectionType type) => type == ConnectionType.Telnet ? new TelnetTransport() : new SshTransport();

    /// <summary>How long a connection is given to answer before it is given up on.</summary>
    internal static TimeSpan ConnectWait { get; set; } = TimeSpan.FromSeconds(15);
}
