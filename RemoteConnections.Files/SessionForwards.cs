using System.Net.Sockets;
using RemoteConnections.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RemoteConnections.Files;

/// <summary>
/// Starts the session's own port forwards on a connected client; one bad rule does not stop the
/// others.
/// </summary>
public static class SessionForwards
{
    /// <summary>
    /// Starts each usable forward and hands back those that started. One that cannot start, a port taken or a rule this library does not offer, is reported through <paramref name="failed"/> and left out.
    /// </summary>
    public static IReadOnlyList<ForwardedPort> Start(SshClient client, IEnumerable<PortForward> forwards, Action<PortForward, string> failed)
    {
        var started = new List<ForwardedPort>();
        foreach (var forward in forwards.Where(f => f.IsUsable))
        {
            ForwardedPort port = forward.Type switch
            {
                PortForwardType.Remote => new ForwardedPortRemote(forward.ListenAddress, (uint)forward.ListenPort, forward.DestinationHost.Trim(), (uint)forward.DestinationPort),
                PortForwardType.Dynamic => new ForwardedPortDynamic(forward.ListenAddress, (uint)forward.ListenPort),
                _ => new ForwardedPortLocal(forward.ListenAddress, (uint)forward.ListenPort, forward.DestinationHost.Trim(), (uint)forward.DestinationPort),
            };
            // A fault after the start is ignored here.
            port.Exception += (_, _) => { };
            try
            {
                client.AddForwardedPort(port);
                port.Start();
                started.Add(port);
            }
            catch (Exception error) when (error is SshException or SocketException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                failed(forward, Warning(forward, error));
                // A forward that failed to start is taken off the client so it is not started or
                // disposed a second time with the client.
                try { client.RemoveForwardedPort(port); } catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
                port.Dispose();
            }
        }
        return started;
    }

    /// <summary>The warning shown for a forward that could not start.</summary>
    public static string Warning(PortForward forward, Exception error)
        => $"Warning: {PortForward.TypeName(forward.Type)} port forwarding failed for listen port {forward.ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {error.Message}";
}
