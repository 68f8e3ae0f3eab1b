using System.Net.Sockets;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using RemoteConnections.Files;
using RemoteConnections.Resources;
using Renci.SshNet.Common;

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

    /// <summary>Opens the jump chain towards a terminal's server, for either transport. Null when
    /// it failed or was stopped; on failure <paramref name="fail"/> has been told why.</summary>
    internal static JumpChain? OpenJumps(TerminalTarget target, string host, KnownHosts knownHosts, CancellationToken stop, Action<string> fail)
    {
        if (!JumpHosts.IsSafeHost(host))
        {
            fail(Strings.Jump_BadServer);
            return null;
        }
        var prompts = target.Jumps ?? throw new InvalidOperationException("A session through jump hosts needs its questions.");
        try
        {
            return JumpChain.Open(target.Hops, knownHosts, SshTransport.Home, prompts, stop);
        }
        catch (JumpChainException ex)
        {
            fail(ex.Failure == JumpFailure.Cancelled ? Strings.Terminal_Cancelled : JumpTexts.Failed(ex));
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex) when (ex is SocketException or SshException or ObjectDisposedException)
        {
            fail(JumpTexts.Failed(ex.Message));
            return null;
        }
    }
}
