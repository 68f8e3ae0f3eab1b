namespace RemoteConnections.Files;

using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;

/// <summary>Hands back the engine a saved file server's protocol asks for.</summary>
public static class FileEngines
{
    /// <summary>An engine for a server — the protocol's own, given this machine's known hosts and the place to look for keys.</summary>
    public static IFileEngine Create(
        FileServer server,
        KnownHosts knownHosts,
        string home,
        IJumpPrompts? prompts = null) =>
        // FTP gets its jump way handed in; SSH takes the hosts and prompts itself.
        server.Protocol == ConnectionType.Ftp
            ? new FtpFileEngine(server) { Jumps = new JumpWay(server, knownHosts, home, prompts) }
            : new SshFileEngine(server, knownHosts, home, prompts);
}
