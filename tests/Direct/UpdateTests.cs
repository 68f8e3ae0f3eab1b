/*
 * Tests the update check, download and signature check against the test service reached through
 * DirectService. Also tests ShouldAnnounce, which works only from its arguments.
 */
using System.Security.Cryptography;
using RemoteConnections.Direct;
using static RemoteConnections.Tests.Direct.DirectService;

namespace RemoteConnections.Tests.Direct;

public class UpdateTests
{
    /// <summary>
    /// Shared by all the tests, which only call CheckAsync on it.
    /// </summary>
    static readonly UpdateChecker Checker = new(Http, At("api/v1/update"));

    /// <summary>
    /// Fetches the installer offered for 6.4 and throws if the check returns no update or
    /// installer.
    /// </summary>
    static async Task<UpdateInstaller> Published() =>
        (await Checker.CheckAsync(new Version(6, 4), Windows)).Update!.Installer!;

    /// <summary>
    /// The folder is only named here, not created, so the download has to create it and a refused
    /// download can be seen to leave nothing behind.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), "direct-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task CheckFindsANewerVersionOrNone()
    {
        var check = await Checker.CheckAsync(new Version(6, 4), Windows);
        Assert.Equal(UpdateStatus.Available, check.Status);
        var update = check.Update!;
        // The manifest's 7.0.0 comes back as the four-part Version 7.0.0.0.
        Assert.Equal(new Version(7, 0, 0, 0), update.Version);
        Assert.Equal("https://belsarel.com/connect/download#7.0.0", update.Download.AbsoluteUri);
        Assert.Equal("https://belsarel.com/connect/whats-new#7.0.0", update.Notes.AbsoluteUri);
        Assert.True(update.Critical);
        Assert.Equal(At("files/BelsaRel-Connect-Setup-7.0.0.exe"), update.Installer!.File);
        Assert.NotEmpty(update.Installer.Signature);

        // 7.0 is the published 7.0.0.
        var none = await Checker.CheckAsync(new Version(7, 0), Windows);
        // An up-to-date check carries no update.
        Assert.Equal((UpdateStatus.UpToDate, null), (none.Status, none.Update));
    }

    [Fact]
    public async Task UnreadableManifestFailsAndNoServiceIsOffline()
    {
        // Pointing the checker at the installer file gives it a response that is not a manifest,
        // which is reported as Failed.
        var unreadable = new UpdateChecker(Http, At("files/BelsaRel-Connect-Setup-7.0.0.exe"));
        Assert.Equal(UpdateStatus.Failed, (await unreadable.CheckAsync(new Version(6, 4), Windows)).Status);
        // Nothing answers on loopback port 9, so the refused connection is reported as Offline
        // rather than Failed.
        var nobody = new UpdateChecker(Http, new Uri("http://127.0.0.1:9/api/v1/update"));
        Assert.Equal(UpdateStatus.Offline, (await nobody.CheckAsync(new Version(6, 4), Windows)).Status);
    }

    [Fact]
    public async Task DownloadSavesAVerifiedInstaller()
    {
        var installer = await Published();
        var folder = NewFolder();
        var path = await new UpdateDownloader(Http).DownloadAsync(installer, folder);
        // The saved file is named after the last segment of the installer's address, and its size
        // matches Length.
        Assert.Equal("BelsaRel-Connect-Setup-7.0.0.exe", Path.GetFileName(path));
        Assert.Equal(installer.Length, new FileInfo(path).Length);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ChangedByteOrWrongLengthIsRefused()
    {
        var installer = await Published();
        var folder = NewFolder();
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new UpdateDownloader(Http).DownloadAsync(installer with { Length = installer.Length - 1 }, folder));
        Assert.False(Directory.Exists(folder));

        var bytes = await Http.GetByteArrayAsync(installer.File);
        Assert.True(UpdateSignature.Verify(bytes, installer, null));
        // Flipping the lowest bit of one byte is enough to make verification fail.
        bytes[1000] ^= 1;
        Assert.False(UpdateSignature.Verify(bytes, installer, null));
        // Even with its hash made to match, the changed file fails the signature.
        Assert.False(UpdateSignature.Verify(bytes, installer with { Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) }, null));
    }

    [Fact]
    public void AnnouncementRules()
    {
        var now = DateTimeOffset.UtcNow;
        // Once per version.
        Assert.True(UpdateAnnouncement.ShouldAnnounce("7.0.0", false, "6.9.0", null, false, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("7.0.0", false, "7.0.0", null, true, now));
        // A critical one again at each launch, otherwise once a day.
        var alert = ("7.0.0", now.AddHours(-2));
        // A critical 7.0.0 alerted two hours ago shows again when the fifth argument is true but
        // not when it is false. It also shows when the alert is a day old, and when the version is
        // 7.0.1.
        Assert.True(UpdateAnnouncement.ShouldAnnounce("7.0.0", true, "7.0.0", alert, true, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("7.0.0", true, "7.0.0", alert, false, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("7.0.0", true, "7.0.0", ("7.0.0", now.AddDays(-1)), false, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("7.0.1", true, "7.0.0", alert, false, now));
    }
}
