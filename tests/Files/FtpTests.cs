/*
 * Runs the FTP engine against the local test peer on port 2121, once plain and once over TLS,
 * through upload, rename, listing, resumed download and delete. Also checks anonymous and named
 * sign-in.
 */
using System.Security.Cryptography.X509Certificates;
using RemoteConnections.Core;
using RemoteConnections.Files;

namespace RemoteConnections.Tests.Files;

public class FtpTests
{
    // The peer's self-signed certificate, trusted as a root of this user's.
    static FtpTests()
    {
        // The static constructor runs once before the class's first test, so the TLS run finds the
        // certificate already trusted.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Peers.State, "ftp.crt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FtpAndFtpsListCopyResumeAndChange(bool tls)
    {
        using var engine = Peers.Engine(Peers.Server(ConnectionType.Ftp, 2121) with { Tls = tls });
        Assert.Equal(Peers.Home, await engine.ConnectAsync(Peers.Password));
        // A unique folder name keeps runs from colliding in the shared server home.
        var top = Peers.Unique("ftp");
        await engine.MakeFolderAsync(top, Peers.Home);
        var folder = RemotePath.Join(Peers.Home, top);
        var (home, _) = Peers.Place();
        var local = Peers.LocalTree(home);

        var progress = new Recorded();
        await engine.UploadAsync(Path.Combine(local, "a.txt"), folder, progress);
        // The FTP engine copies single files only, so a folder upload fails with FilesOnly.
        var folderUpload = await Assert.ThrowsAsync<FileEngineException>(() => engine.UploadAsync(Path.Combine(local, "tree"), folder));
        Assert.Equal(FileProblem.FilesOnly, folderUpload.Problem);
        await engine.RenameAsync(new RemoteItem("a.txt", RemoteKind.File, 0), folder, "b.txt");
        var item = Assert.Single(await engine.ListAsync(folder));
        Assert.Equal(("b.txt", RemoteKind.File, 70_000L), (item.Name, item.Kind, item.Size));
        Assert.Equal(70_000, progress.Values.Max()); // ticks are posted to the pool and may land out of order

        // A download onto a partial copy carries on after what is there.
        var partial = Path.Combine(home, "partial.txt");
        File.WriteAllText(partial, "XXXX");
        // The download appends after the four bytes already there: 4 + 69,996 = 70,000, the remote
        // size.
        await engine.DownloadAsync(item, folder, partial);
        Assert.Equal("XXXX" + new string('a', 69_996), File.ReadAllText(partial));

        // Deleting the top folder also removes the b.txt still inside it.
        await engine.DeleteAsync(new RemoteItem(top, RemoteKind.Folder, 0), Peers.Home);
        Assert.DoesNotContain(await engine.ListAsync(Peers.Home), i => i.Name == top);
    }

    [Fact]
    public async Task AnonymousReadsAndANamedUserNeedsAPassword()
    {
        // An empty user signs in anonymously, connects without a password and starts at "/".
        using var anonymous = Peers.Engine(Peers.Server(ConnectionType.Ftp, 2121) with { User = "" });
        Assert.Equal("/", await anonymous.ConnectAsync(null));
        Assert.Contains(await anonymous.ListAsync("/"), i => i.Name == "welcome.txt");

        // The named user from Peers.Server with a null password is refused with NeedsPassword.
        var named = await Assert.ThrowsAsync<FileEngineException>(() => Peers.Engine(Peers.Server(ConnectionType.Ftp, 2121)).ConnectAsync(null));
        Assert.Equal(FileProblem.NeedsPassword, named.Problem);
    }
}
