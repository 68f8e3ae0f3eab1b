using RemoteConnections.Core.Terminal;
using Renci.SshNet;

namespace RemoteConnections.Files;

/// <summary>Runs every hop's host key through the one known-hosts file the terminal uses. Reused across connect attempts so an accepted key is asked about once.</summary>
public sealed class HostKeyCheck(KnownHosts store, IJumpPrompts prompts, string name, string host, int port)
{
    private string? _trusted;

    public KnownHosts Store { get; } = store;
    public bool Cancelled { get; private set; }
    public HostKeyIssue? Issue { get; private set; }

    public void Check(Renci.SshNet.Common.HostKeyEventArgs e)
    {
        var verdict = Store.Check(host, port, e.HostKey, out var stored);
        var type = KnownHosts.KeyType(e.HostKey);
        // SSH.NET may give the fingerprint with or without its prefix; it is normalised so the
        // comparison with _trusted matches.
        var fingerprint = e.FingerPrintSHA256.StartsWith("SHA256:", StringComparison.Ordinal) ? e.FingerPrintSHA256 : "SHA256:" + e.FingerPrintSHA256;

        switch (verdict)
        {
        case HostKeyVerdict.Known:
            e.CanTrust = true;
            break;
        case HostKeyVerdict.New:
            // A key accepted once is not asked about again on the next attempt.
            if (_trusted == fingerprint || prompts.TrustNewKey(new JumpKeyQuestion(name, host, port, type, fingerprint)))
            {
                _trusted = fingerprint;
                e.CanTrust = true;
                try { Store.Add(host, port, e.HostKey); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            else
            {
                Cancelled = true;
                e.CanTrust = false;
            }
            break;
        default:
            // A changed or conflicting key is refused and never remembered.
            e.CanTrust = false;
            Issue = new HostKeyIssue(verdict == HostKeyVerdict.Revoked, type, e.FingerPrintSHA256, Store.Path, stored);
            break;
        }
    }

    /// <summary>
    /// Offers this host the key types its known-hosts entry already holds first, so the key it sends is the one on record.
    ///
    /// Nothing is removed from what is negotiated. A host that has not been seen gets the same offer as any other.
    /// </summary>
    public static void PreferKnownTypes(ConnectionInfo info, KnownHosts store, string host, int port)
    {
        var rank = 0;
        foreach (var type in store.KnownTypes(host, port))
        {
            foreach (var algorithm in SshAlgorithms.HostKeyAlgorithmsFor(type))
                if (info.HostKeyAlgorithms.ContainsKey(algorithm)) info.HostKeyAlgorithms.SetPosition(algorithm, rank++);
        }
    }
}
