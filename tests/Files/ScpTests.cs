/*
 * Runs the SCP engine against the peer: listing and changes go through the shell, and copies,
 * including whole folders, go through scp.
 */
using RemoteConnections.Core;
using RemoteConnections.Files;

namespace RemoteConnections.Tests.Files;

public class ScpTests
{
    // Scp lists and changes through the shell and copies with scp.
    [Fact]
    public async Task TheShellAndScpListCopyAndChange()
    {
        using var engine = Peers.Engine(Peers.Server(ConnectionType.Scp));
        Assert.Equal(Peers.Home, await engine.ConnectAsync(Peers.Password));
        var top = Peers.Unique("scp");
        await engine.MakeFolderAsync(top, Peers.Home);
        var folder = RemotePath.Join(Peers.Home, top);
        var (home, _) = Peers.Place();
        var local = Peers.LocalTree(home);

        var progress = new Recorded();
        await engine.UploadAsync(Path.Combine(local, "a.txt"), folder, progress);
        // Unlike the FTP engine, this one accepts a folder upload.
        await engine.UploadAsync(Path.Combine(local, "tree"), folder);
        await engine.RenameAsync(new RemoteItem("a.txt", RemoteKind.File, 0), folder, "big file.txt");
        var items = await engine.ListAsync(folder);
        // The listing puts folders before files.
        Assert.Equal([("tree", RemoteKind.Folder, 0L), ("big file.txt", RemoteKind.File, 70_000L)], items.Select(i => (i.Name, i.Kind, i.Size)));
        // The last progress report is the full size of a.txt, 70,000 bytes.
        Assert.Equal(70_000, progress.Values[^1]);

        await engine.DownloadAsync(items[1], folder, Path.Combine(home, "big.txt"));
        // items[0] is the folder, copied as a whole tree and then checked by AssertTree.
        await engine.DownloadAsync(items[0], folder, Path.Combine(home, "tree"));
        Assert.Equal(70_000, new FileInfo(Path.Combine(home, "big.txt")).Length);
        Peers.AssertTree(Path.Combine(home, "tree"));

        await engine.DeleteAsync(new RemoteItem(top, RemoteKind.Folder, 0), Peers.Home);
        Assert.DoesNotContain(await engine.ListAsync(Peers.Home), i => i.Name == top);
    }
}
