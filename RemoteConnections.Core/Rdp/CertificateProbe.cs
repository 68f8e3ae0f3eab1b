namespace RemoteConnections.Core.Rdp;

using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;


using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

/// <summary>What is known about a host's certificate before the connection is made.</summary>
public sealed class ProbedCertificate
{
    public byte[] Raw { get; }
    public SslPolicyErrors Errors { get; }
    public bool Valid => Errors == SslPolicyErrors.None;
    public bool NameMismatch => (Errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0;

    public string IssuedFor { get; }
    public string Issuer { get; }
    public string Sha256 { get; }
    public byte[] Sha1 { get; }

    public ProbedCertificate(byte[] raw, SslPolicyErrors errors)
    {
        Raw = raw;
        Errors = errors;
        using (var certificate = X509CertificateLoader.LoadCertificate(raw))
        {
            IssuedFor = certificate.GetNameInfo(X509NameType.DnsName, false);
            // Certificates without a DNS name fall back to the subject's simple name.
            if (IssuedFor.Length == 0) IssuedFor = certificate.GetNameInfo(X509NameType.SimpleName, false);
            Issuer = certificate.GetNameInfo(X509NameType.SimpleName, true);
            Sha256 = Fingerprint(System.Security.Cryptography.SHA256.HashData(raw));
            Sha1 = System.Security.Cryptography.SHA1.HashData(raw);
        }
    }

    /// <summary>
    /// Uppercase hex pairs joined by colons: {0xAB, 0x01} gives "AB:01".
    /// </summary>
    public static string Fingerprint(byte[] hash) => string.Join(":", hash.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
}

/// <summary>
/// Certificate is null for every outcome but Certificate.
/// </summary>
public sealed record ProbeResult(ProbeOutcome Outcome, ProbedCertificate Certificate, string Detail);

/// <summary>
/// Asks an RDP host for its certificate before asking for a password: connect, exchange the X.224 connection request, take TLS, read the certificate, stop.
/// Nowhere near the whole protocol, but enough to judge the host before trusting it.
/// </summary>
public static class CertificateProbe
{
    /// <summary>X.224 connection request with a negotiation request, so the host answers with the security it wants.</summary>
    private static readonly byte[] ConnectionRequest =
    [
        3, 0, 0, 19,                // TPKT, length
        14, 0xe0, 0, 0, 0, 0, 0,    // X.224 connection request
        1, 0, 8, 0, 3, 0, 0, 0      // RDP_NEG_REQ: requested protocols
    ];

    /// <exception cref="OperationCanceledException"><paramref name="cancel"/> was cancelled before the connection gave up.</exception>
    public static async Task<ProbeResult> ProbeAsync(string host, int port, TimeSpan timeout, CancellationToken cancel = default, string? connectHost = null, int connectPort = 0)
    {
        // Linked so both the timeout and the caller stop the probe; the catch below tells the two
        // apart.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cancellation.CancelAfter(timeout);
        using var tcp = new TcpClient { NoDelay = true };
        try
        {
            // connectHost and connectPort only change where the socket goes; TLS still checks the
            // certificate against host. connectPort is used only when connectHost is given.
            await tcp.ConnectAsync(connectHost ?? host, connectHost == null ? port : connectPort, cancellation.Token).ConfigureAwait(false);
            var stream = tcp.GetStream();
            await stream.WriteAsync(ConnectionRequest, cancellation.Token).ConfigureAwait(false);

            var header = new byte[4];
            await stream.ReadExactlyAsync(header, cancellation.Token).ConfigureAwait(false);
            // Big-endian length that includes the 4-byte header; 11 to 4096 also guarantees the
            // body holds at least 7 bytes.
            var length = (header[2] << 8) | header[3];
            if (header[0] != 3 || length is < 11 or > 4096)
                return new ProbeResult(ProbeOutcome.Failed, null!, "not a remote desktop");
            var body = new byte[length - 4];
            await stream.ReadExactlyAsync(body, cancellation.Token).ConfigureAwait(false);
            if ((body[1] & 0xf0) != 0xd0)
                return new ProbeResult(ProbeOutcome.Failed, null!, "not a remote desktop");
            // Must come before reading body[7] and bytes 11..14, which need at least 15 bytes; a
            // shorter reply carries no negotiation data.
            if (body.Length < 15)
                return new ProbeResult(ProbeOutcome.NoTls, null!, "standard RDP security");
            if (body[7] == 3)
                return new ProbeResult(ProbeOutcome.NoTls, null!, $"negotiation failure {BitConverter.ToUInt32(body, 11)}");
            if (body[7] != 2)               // not a negotiation response
                return new ProbeResult(ProbeOutcome.Failed, null!, "not a remote desktop");
            // A selected protocol of 0 means the host picked standard security, not TLS.
            if (BitConverter.ToUInt32(body, 11) == 0)
                return new ProbeResult(ProbeOutcome.NoTls, null!, "standard RDP security");

            ProbedCertificate? probed = null;
            // leaveInnerStreamOpen is false: disposing the TLS stream also closes the network
            // stream.
            await using var tls = new SslStream(stream, false);
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    // The callback may see no certificate; then probed stays null and the result
                    // is "no certificate".
                    if (certificate != null)
                        probed = new ProbedCertificate(certificate.GetRawCertData(), errors);
                    return true;        // the host is still who it says it is or not: this says what it shows
                }
            };
            await tls.AuthenticateAsClientAsync(options, cancellation.Token).ConfigureAwait(false);
            if (probed == null)
                return new ProbeResult(ProbeOutcome.Failed, null!, "no certificate");
            return new ProbeResult(ProbeOutcome.Certificate, probed, "");
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only the timeout ends up here; a cancel from the caller is rethrown.
            return new ProbeResult(ProbeOutcome.Failed, null!, "timed out");
        }
        catch (Exception exception) when (exception is SocketException or IOException or AuthenticationException or ObjectDisposedException)
        {
            // Only these exceptions become Failed; any other propagates.
            return new ProbeResult(ProbeOutcome.Failed, null!, exception.Message);
        }
    }
}

/// <summary>Certificates for which the user has agreed once ("Always trust this certificate"); stored per host, as a fingerprint of the certificate.</summary>
public sealed class CertificateTrust(string path)
{
    public string Path { get; } = path;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _lock = new();

    /// <summary>
    /// Trimmed and lowercased: " Host.Example " and 3389 give "host.example:3389".
    /// </summary>
    public static string Key(string host, int port) => $"{host.Trim().ToLowerInvariant()}:{port.ToString(CultureInfo.InvariantCulture)}";

    public string? Trusted(string host, int port)
    {
        // An unreadable or malformed file reads as empty, so nothing counts as trusted.
        lock (_lock) return Read().GetValueOrDefault(Key(host, port));
    }

    /// <param name="sha256">the fingerprint the certificate was accepted with; a changed certificate is asked about again</param>
    public void TrustAlways(string host, int port, string sha256)
    {
        lock (_lock)
        {
            var stored = Read();
            stored[Key(host, port)] = sha256;
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Written whole to a side file, then moved over the old one, so the store is never
            // left half-written.
            var tmp = Path + ".tmp";
            // UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(stored, Json), new System.Text.UTF8Encoding(false));
            File.Move(tmp, Path, true);
        }
    }

    /// <summary>
    /// Ordinal sorting keeps the saved file in a stable host order.
    /// </summary>
    private SortedDictionary<string, string> Read()
    {
        try
        {
            if (!File.Exists(Path)) return new(StringComparer.Ordinal);
            return new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path)) ?? [], StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // After this, the next TrustAlways writes only what it adds, replacing the unreadable
            // file.
            return new(StringComparer.Ordinal);
        }
    }
}
