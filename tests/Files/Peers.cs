using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using RemoteConnections.Files;

namespace RemoteConnections.Tests.Files;

// The peers of .ci/peers/files.sh: sshd on 2222 and 2223, vsftpd with explicit TLS on 2121, user rcfiles.
internal static class Peers
{
    public const string State = "/var/lib/rc-files-peers";
    public const string User = "rcfiles", Password = "rcfiles-pw", Home = "/home/rcfiles";

    public static FileServer Server(ConnectionType protocol, int port = 2222) =>
        new() { Protocol = protocol, Host = "127.0.0.1", Port = port, User = User };

    // An empty home (so no default key is offered) with its own known hosts file.
    public static (string Home, KnownHosts Known) Place()
    {
        var home = Directory.CreateTempSubdirectory("rc-files-").FullName;
        return (home, new KnownHosts(Path.Combine(home, "known_hosts")));
    }

    public static IFileEngine Engine(FileServer server, IJumpPrompts? prompts = null)
    {
        var (home, known) = Place();
        return FileEngines.Create(server, known, home, prompts);
    }

    // A name of its own on the server, so tests never meet each other's files.
    public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    // A local file "a.txt" and a folder "tree" holding "b.txt" and "deep/c.txt", under a new folder.
    public static string LocalTree(string under)
    {
        var root = Directory.CreateDirectory(Path.Combine(under, Unique("up"))).FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), new string('a', 70_000));
        Directory.CreateDirectory(Path.Combine(root, "tree", "deep"));
        File.WriteAllText(Path.Combine(root, "tree", "b.txt"), "bee");
        File.WriteAllText(Path.Combine(root, "tree", "deep", "c.txt"), "sea");
        return root;
    }

    public static void AssertTree(string folder)
    {
        Assert.Equal("bee", File.ReadAllText(Path.Combine(folder, "b.txt")));
        Assert.Equal("sea", File.ReadAllText(Path.Combine(folder, "deep", "c.txt")));
    }
}

// Progress as each report comes, in order.
internal sealed class Recorded : IProgress<long>
{
    public List<long> Values { get; } = [];
    public void Report(long value) { lock (Values) Values.Add(value); }
}
