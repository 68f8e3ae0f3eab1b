/*
 * Runs CertificateProbe.ProbeAsync against live local peers and a fake TCP server. It checks that
 * the probe returns the served certificate, reports a peer without TLS, and fails on a service
 * that answers with something else.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using RemoteConnections.Core.Rdp;

namespace RemoteConnections.Tests.Core;

// Needs the xrdp peers of .ci/peers/core-xrdp.sh: TLS on 3389, standard RDP security on 3390.
public class CertificateProbeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task XrdpShowsItsCertificateOrNoTls()
    {
        var tls = await CertificateProbe.ProbeAsync("127.0.0.1", 3389, Timeout);
        Assert.Equal(ProbeOutcome.Certificate, tls.Outcome);
        using var served = X509CertificateLoader.LoadCertificateFromFile("/etc/xrdp/cert.pem");
        // The probe returns the exact bytes of the certificate file the peer serves, but does not
        // mark that certificate valid.
        Assert.Equal(served.RawData, tls.Certificate.Raw);
        Assert.False(tls.Certificate.Valid);

        var rdp = await CertificateProbe.ProbeAsync("127.0.0.1", 3390, Timeout);
        Assert.Equal(ProbeOutcome.NoTls, rdp.Outcome);
    }

    [Fact]
    public async Task SomethingElseThanRdpFails()
    {
        // Port 0 lets the system choose a free port, which is then read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var answer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await client.GetStream().WriteAsync("HTTP/1.1 400 Bad Request\r\n\r\n"u8.ToArray());
        });
        var result = await CertificateProbe.ProbeAsync("127.0.0.1", port, Timeout);
        // Awaited after the probe so that an error in the fake server also fails the test.
        await answer;
        Assert.Equal((ProbeOutcome.Failed, "not a remote desktop"), (result.Outcome, result.Detail));
    }
}
