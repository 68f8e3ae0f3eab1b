/*
 * Parses ls -la output into sorted remote items, and checks which remote names and texts are
 * refused.
 */
using RemoteConnections.Files;

namespace RemoteConnections.Tests.Files;

public class ListingTests
{
    // Lines as `LC_ALL=C ls -la` prints them on Debian: a device, a link, names with spaces, an old date.
    [Fact]
    public void LsLaLinesReadAsSortedItems()
    {
        const string output = """
            total 28
            drwxr-xr-x   3 root root  4096 Dec 15 01:34 .
            drwxrwxrwt 390 root root 20480 Dec 15 01:34 ..
            -rw-r--r--   1 rcfiles rcfiles  220 Apr 18  2025 .bash_logout
            -rw-r--r--   1 root root    12 Dec 15 01:34 file 10.txt
            -rw-r--r--   1 root root     7 Dec 15 01:34 file 2.txt
            lrwxrwxrwx   1 root root    11 Dec 15 01:34 link to -> /etc/passwd
            crw-rw-rw-   1 root root  1, 3 Dec 14 20:55 null
            drwxr-xr-x   2 root root  4096 2026-12-15 01:34 Folder
            """;
        // Given CRLF line ends, the total line and . and .. are dropped. Folders come first, then
        // names in number order, so "file 2.txt" precedes "file 10.txt". The link keeps only the
        // part before " -> ", the device's "1, 3" gives size 3, and the date text is kept as
        // printed.
        Assert.Equal(
            [("Folder", RemoteKind.Folder, 0L, "2026-12-15 01:34"), (".bash_logout", RemoteKind.File, 220L, "Apr 18  2025"),
             ("file 2.txt", RemoteKind.File, 7L, "Dec 15 01:34"), ("file 10.txt", RemoteKind.File, 12L, "Dec 15 01:34"),
             ("link to", RemoteKind.Link, 11L, "Dec 15 01:34"), ("null", RemoteKind.File, 3L, "Dec 14 20:55")],
            Listing.Parse(output.Replace("\n", "\r\n")).Select(i => (i.Name, i.Kind, i.Size, i.ModifiedText)));
    }

    [Fact]
    public async Task UnsafeRemoteNamesAndLineBreaksAreCaught()
    {
        // Empty and dot-only names, a slash and control characters are unsafe, while "..." and
        // non-ASCII letters pass.
        Assert.All(["", ".", "..", "a/b", "bell\a", "tab\there"], name => Assert.False(RemoteNames.IsSafe(name)));
        Assert.All(["...", ".hidden", "a b", "naïve"], name => Assert.True(RemoteNames.IsSafe(name)));
        Assert.True(RemoteNames.HasLineBreak("a\rRMD /"));
        Assert.False(RemoteNames.HasLineBreak("a b"));
        // A CR LF inside the user name is caught when connecting and reported as BadName.
        var server = new FileServer { Protocol = RemoteConnections.Core.ConnectionType.Ftp, Host = "127.0.0.1", User = "x\r\nDELE y" };
        var bad = await Assert.ThrowsAsync<FileEngineException>(() => new FtpFileEngine(server).ConnectAsync("pw"));
        Assert.Equal(FileProblem.BadName, bad.Problem);
    }
}
