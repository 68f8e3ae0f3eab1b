/*
 * Tests KnownHosts against a known_hosts file written into a fresh temporary folder. The tests
 * cover plain, negated, wildcard, revoked and hashed entries, other key types, and adding an
 * entry. Dispose removes the folder after each test.
 */
using RemoteConnections.Core.Terminal;

namespace RemoteConnections.Tests.Core;

public sealed class KnownHostsTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "known_hosts");

    // SSH public key blobs: "ssh-ed25519" and 32 bytes of one value.
    private static byte[] Key(byte fill) => [0, 0, 0, 11, .."ssh-ed25519"u8, 0, 0, 0, 32, .. Enumerable.Repeat(fill, 32)];
    /// <summary>
    /// Key gives each part a four-byte big-endian length, 11 for the type name and 32 for the key,
    /// and Base64 is the form that known_hosts lines carry.
    /// </summary>
    private static string Base64(byte fill) => Convert.ToBase64String(Key(fill));

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, true);

    private KnownHosts Write(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, lines);
        return new KnownHosts(_path);
    }

    [Fact]
    public void KnownNewChangedRevokedAndHashedKeys()
    {
        var hosts = Write(
            $"server.example,!bad.example ssh-ed25519 {Base64(1)}",
            $"@revoked * ssh-ed25519 {Base64(9)}",
            // [hashed.example]:2200, hashed by ssh-keygen -H.
            $"|1|XGFgtUFWGfVDpOjUjvxxpsyS30U=|UMxqsRhG68RwUHCwU/MHuhSPs5w= ssh-ed25519 {Base64(7)}");

        // Host names match regardless of case, but the plain entry does not apply on a port other
        // than 22.
        Assert.Equal(HostKeyVerdict.Known, hosts.Check("Server.Example", 22, Key(1), out _));
        Assert.Equal(HostKeyVerdict.New, hosts.Check("server.example", 2222, Key(1), out _));
        Assert.Equal(HostKeyVerdict.Changed, hosts.Check("server.example", 22, Key(2), out int line));
        // The out value is the matching entry's position in the file, counted from 1: Changed
        // points at the first entry, and Revoked at the @revoked one.
        Assert.Equal(1, line);
        Assert.Equal(HostKeyVerdict.Revoked, hosts.Check("server.example", 22, Key(9), out line));
        Assert.Equal(2, line);
        Assert.Equal(HostKeyVerdict.Known, hosts.Check("hashed.example", 2200, Key(7), out _));
        // The hashed entry covers only port 2200.
        Assert.Equal(HostKeyVerdict.New, hosts.Check("hashed.example", 22, Key(7), out _));

        hosts.Add("new.example", 2222, Key(3));
        Assert.Equal(HostKeyVerdict.Known, hosts.Check("new.example", 2222, Key(3), out _));
        // A non-standard port is written in the bracketed host:port form, ending with a newline.
        Assert.EndsWith($"[new.example]:2222 ssh-ed25519 {Base64(3)}\n", File.ReadAllText(_path));
    }

    [Fact]
    public void PatternsAndOtherKeyTypes()
    {
        var hosts = Write(
            $"*.example.org,!bad.example.org ssh-ed25519 {Base64(1)}",
            $"web?.example.net ssh-rsa {Base64(2)}");
        Assert.Equal(HostKeyVerdict.Known, hosts.Check("a.example.org", 22, Key(1), out _));
        // A negated name matches nothing, and a key of another type is no change.
        Assert.Equal(HostKeyVerdict.New, hosts.Check("bad.example.org", 22, Key(5), out _));
        Assert.Equal(HostKeyVerdict.New, hosts.Check("web1.example.net", 22, Key(5), out _));
        // KnownTypes lists the key types recorded for a host.
        Assert.Equal(["ssh-rsa"], hosts.KnownTypes("web1.example.net", 22));
    }
}
