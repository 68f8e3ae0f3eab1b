/*
 * Starts an echo server on a free loopback port and opens an SSH session to the peer on 2222.
 * Checks that local, remote and dynamic forwards each carry bytes to the echo server and back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteConnections.Core;
using RemoteConnections.Files;
using Renci.SshNet;

namespace RemoteConnections.Tests.Files;

public class SessionForwardsTests
{
    [Fact]
    public async Task LocalRemoteAndDynamicForwardsCarryBytes()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var target = ((IPEndPoint)echo.LocalEndpoint).Port;
        // Accepts clients for the whole test. Each client's stream is copied back to itself until
        // the client closes.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await echo.AcceptTcpClientAsync();
                _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
            }
        });
        using var ssh = new SshClient("127.0.0.1", 2222, Peers.User, Peers.Password);
        // Every host key is accepted.
        ssh.HostKeyReceived += (_, e) => e.CanTrust = true;
        await ssh.ConnectAsync(default);
        int local = JumpTunnel.FreePort(), remote = JumpTunnel.FreePort(), socks = JumpTunnel.FreePort();
        List<string> failed = [];
        var started = SessionForwards.Start(ssh,
            [new(PortForwardType.Local, local, "127.0.0.1", target), new(PortForwardType.Remote, remote, "127.0.0.1", target),
             new(PortForwardType.Dynamic, socks)],
            (_, warning) => failed.Add(warning));
        // All three forwards start and none of them reports a warning.
        Assert.Equal((3, 0), (started.Count, failed.Count));

        await using (var one = await Open("127.0.0.1", local))
            Assert.Equal("local", await Echo(one, "local"));
        // The remote forward listens on the peer's side, which is reached here as localhost.
        await using (var two = await Open("localhost", remote))
            Assert.Equal("remote", await Echo(two, "remote"));
        // SOCKS5: no authentication, then CONNECT 127.0.0.1:target.
        await using var stream = await Open("127.0.0.1", socks);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 5, 1, 0, 1, 127, 0, 0, 1, (byte)(target >> 8), (byte)target });
        // In SOCKS5, two bytes answer the method choice and ten answer a connect with an IPv4
        // address, so twelve are read before echoing.
        var reply = new byte[12];
        await stream.ReadExactlyAsync(reply);
        // Version 5 with method 0, then version 5 with reply code 0 for success.
        Assert.Equal((5, 0, 5, 0), (reply[0], reply[1], reply[2], reply[3]));
        Assert.Equal("dynamic", await Echo(stream, "dynamic"));
    }

    static async Task<NetworkStream> Open(string host, int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(host, port);
        return client.GetStream();
    }

    static async Task<string> Echo(Stream stream, string text)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        var back = new byte[text.Length];
        // ReadExactlyAsync waits until every echoed byte is back, so a reply split across reads
        // still arrives whole.
        await stream.ReadExactlyAsync(back);
        return Encoding.ASCII.GetString(back);
    }
}
