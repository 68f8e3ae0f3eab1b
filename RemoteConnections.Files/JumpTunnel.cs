/*
 * Opens a loopback listener on a free port and forwards it through an SSH client, either to one
 * fixed host and port or as a dynamic SOCKS forward. Start picks a port, builds the forward, hooks
 * its request and exception events, then attaches and starts it. On a gated tunnel each incoming
 * request uses up one announcement made by Expect; without one, Admit throws, and the exception
 * handler keeps that refusal out of LastError. Dispose runs once and stops, detaches and disposes
 * the forward.
 */
using System.Net;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RemoteConnections.Files;

/// <summary>
/// A local listener forwarded through an SSH client. A gated one lets through only connections announced with <see cref="Expect"/>.
/// </summary>
public sealed class JumpTunnel : IDisposable
{
    private readonly SshClient _client;
    private readonly ForwardedPort _port;
    private readonly bool _gated;
    /// <summary>
    /// _expected counts announced connections not yet admitted; _disposed is 0 or 1 so
    /// Interlocked.Exchange can guard Dispose.
    /// </summary>
    private int _expected, _disposed;
    private int _accepted, _refused;

    private JumpTunnel(SshClient client, ForwardedPort port, int number, bool gated)
    {
        _client = client;
        _port = port;
        Port = number;
        _gated = gated;
    }

    public string Host => "127.0.0.1";
    public int Port { get; }
    public string Address => Host + ':' + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public Exception? LastError { get; private set; }
    public int Accepted => Volatile.Read(ref _accepted);
    public int Refused => Volatile.Read(ref _refused);

    /// <summary>Announces one connection of our own. On a gated tunnel a connection nobody announced is refused.</summary>
    public void Expect() => Interlocked.Increment(ref _expected);

    /// <summary>
    /// Binding port 0 lets the system choose a free loopback port, but the listener is stopped
    /// before returning, so another process can take that number before the forward listens.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    internal static JumpTunnel Local(SshClient client, string host, int port, bool gated)
        => Start(client, number => new ForwardedPortLocal("127.0.0.1", (uint)number, host, (uint)port), gated);

    internal static JumpTunnel Dynamic(SshClient client)
        => Start(client, number => new ForwardedPortDynamic("127.0.0.1", (uint)number), gated: false);

    private static JumpTunnel Start(SshClient client, Func<int, ForwardedPort> make, bool gated)
    {
        // Another process taking the number between the probe and the listen does throw, so a clash is retried.
        for (var fault = 0; ; fault++)
        {
            var number = FreePort();
            var port = make(number);
            var tunnel = new JumpTunnel(client, port, number, gated);
            // Handlers are attached before Start so the first request already goes through Admit.
            port.RequestReceived += (_, _) => tunnel.Admit();
            port.Exception += (_, e) => { if (e.Exception is not NotExpectedException) tunnel.LastError = e.Exception; };
            client.AddForwardedPort(port);
            try
            {
                port.Start();
                return tunnel;
            }
            catch (SocketException) when (fault < 2)
            {
                tunnel.Dispose();
                continue;
            }
            catch
            {
                tunnel.Dispose();
                throw;
            }
        }
    }

    /// <summary>On a gated tunnel, refuses a connection nobody announced.</summary>
    private void Admit()
    {
        // With _expected at 1, the decrement gives 0 and the connection is admitted; at 0 it gives
        // -1, so the count is put back to 0 and the connection is refused.
        if (_gated && Interlocked.Decrement(ref _expected) < 0)
        {
            Interlocked.Increment(ref _expected);
            Interlocked.Increment(ref _refused);
            throw new NotExpectedException();
        }
        Interlocked.Increment(ref _accepted);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { if (_port.IsStarted) _port.Stop(); }
        catch (Exception error) when (error is SshException or SocketException or ObjectDisposedException or InvalidOperationException) { }
        try { _client.RemoveForwardedPort(_port); }
        catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
        _port.Dispose();
    }

    private sealed class NotExpectedException() : Exception("A connection this app did not make was refused.");
}
