/*
 * Tests FileBrowserModel and the SFTP engine against the peer: browsing, uploading and downloading
 * files and folders, key sign-in with progress, and sign-in failures. The last test builds the
 * model over Waiting engines, whose listings stay pending until the test completes them, so the
 * test decides when an old connection's answers arrive after a reconnect.
 */
using System.Net;
using System.Net.Sockets;
using RemoteConnections.Core;
using RemoteConnections.Files;

namespace RemoteConnections.Tests.Files;

public class SftpTests
{
    [Fact]
    public async Task TheBrowserGoesInAndUpAndCopiesBothWays()
    {
        // Place gives a fresh local home and a known hosts store, which the factory passes to
        // FileEngines.Create for every engine the model makes.
        var (home, known) = Peers.Place();
        var downloads = Path.Combine(home, "Downloads");
        using var model = new FileBrowserModel(server => FileEngines.Create(server, known, home)) { DownloadsFolder = () => downloads };
        List<FileEngineException> problems = [];
        // Problems the model raises instead of throwing are collected, and the list must stay
        // empty.
        model.Problem += problems.Add;

        await model.ConnectAsync(Peers.Server(ConnectionType.Sftp), Peers.Password);
        // After connecting, the model is Ready at the server's home folder.
        Assert.Equal((FileBrowserModel.Phases.Ready, Peers.Home), (model.Phase, model.Path));
        var top = Peers.Unique("sftp");
        await model.MakeFolderAsync(top);
        Assert.True(await model.GoAsync(RemotePath.Join(model.Path, top)));

        var local = Peers.LocalTree(home);
        // A file and a folder are uploaded together, and the refreshed listing shows the folder
        // first.
        await model.UploadAsync([Path.Combine(local, "a.txt"), Path.Combine(local, "tree")]);
        Assert.Equal(["tree", "a.txt"], model.Items.Select(i => i.Name));
        // Items[1] is a.txt, because folders come first.
        await model.RenameAsync(model.Items[1], "renamed.txt");
        // Downloads go to the DownloadsFolder set above, and every transfer must end Done.
        await model.DownloadAsync(model.Items);
        Assert.All(model.Transfers, t => Assert.Equal(FileTransfer.States.Done, t.State));
        Assert.Equal(70_000, new FileInfo(Path.Combine(downloads, "renamed.txt")).Length);
        Peers.AssertTree(Path.Combine(downloads, "tree"));

        // ParentPath is the folder above the current one, here the home.
        Assert.True(await model.GoAsync(model.ParentPath));
        Assert.Equal(Peers.Home, model.Path);
        await model.DeleteAsync([model.Items.Single(i => i.Name == top)]);
        Assert.DoesNotContain(model.Items, i => i.Name == top);
        Assert.Empty(problems);
    }

    [Fact]
    public async Task AKeySignsInAndAFolderCopiesWithItsProgress()
    {
        // The identity file lets ConnectAsync sign in with a null password, and it returns the
        // start folder.
        using var engine = Peers.Engine(Peers.Server(ConnectionType.Sftp) with { IdentityFile = Path.Combine(Peers.State, "client_ed25519") });
        var folder = await engine.ConnectAsync(null);
        var (home, _) = Peers.Place();
        var local = Peers.LocalTree(home);

        var tree = Peers.Unique("tree");
        // The local tree gets a unique name so its remote copy cannot clash with another run's.
        Directory.Move(Path.Combine(local, "tree"), Path.Combine(local, tree));
        var up = new Recorded();
        await engine.UploadAsync(Path.Combine(local, tree), folder, up);
        var down = new Recorded();
        await engine.DownloadAsync(new RemoteItem(tree, RemoteKind.Folder, 0), folder, Path.Combine(home, "back"), down);
        await engine.DeleteAsync(new RemoteItem(tree, RemoteKind.Folder, 0), folder);

        Peers.AssertTree(Path.Combine(home, "back"));
        // Both directions end on the same last progress value, 6.
        Assert.Equal(6, up.Values[^1]);
        Assert.Equal(6, down.Values[^1]);
        Assert.DoesNotContain(await engine.ListAsync(folder), i => i.Name == tree);
    }

    [Fact]
    public async Task SignInFailuresSayWhatWentWrong()
    {
        var wrong = await Assert.ThrowsAsync<FileEngineException>(() => Peers.Engine(Peers.Server(ConnectionType.Sftp)).ConnectAsync("wrong"));
        Assert.Equal(FileProblem.NeedsPassword, wrong.Problem);

        // The port from FreePort serves as a closed port, and the refusal comes back as Failed
        // with the SocketException inside.
        var closed = JumpTunnel.FreePort();
        var refused = await Assert.ThrowsAsync<FileEngineException>(() => Peers.Engine(Peers.Server(ConnectionType.Sftp, closed)).ConnectAsync(Peers.Password));
        Assert.Equal(FileProblem.Failed, refused.Problem);
        Assert.IsType<SocketException>(refused.InnerException);

        // The known hosts file holds the other sshd's key for this one.
        var (home, known) = Peers.Place();
        var other = File.ReadAllText(Path.Combine(Peers.State, "host_2223.pub")).Split(' ');
        File.WriteAllText(known.Path, $"[127.0.0.1]:2222 {other[0]} {other[1]}\n");
        var changed = await Assert.ThrowsAsync<FileEngineException>(() => FileEngines.Create(Peers.Server(ConnectionType.Sftp), known, home).ConnectAsync(Peers.Password));
        Assert.Equal(FileProblem.HostKeyChanged, changed.Problem);
        // The mismatch reports the key type found in the file and its line number, 1, and is not
        // marked revoked.
        Assert.Equal((false, "ssh-ed25519", 1), (changed.HostKey!.Revoked, changed.HostKey.KeyType, changed.HostKey.Line));
    }

    [Fact]
    public async Task WhatTheOldConnectionAnswersAfterAReconnectIsDropped()
    {
        List<Waiting> engines = [];
        // Each connect asks the factory for a new Waiting, so engines[0] is the first connection
        // and engines[1] the reconnect.
        using var model = new FileBrowserModel(_ => { engines.Add(new Waiting()); return engines[^1]; });
        List<FileEngineException> problems = [];
        model.Problem += problems.Add;
        var connecting = model.ConnectAsync(Peers.Server(ConnectionType.Sftp), null);
        // The listing made while connecting is answered empty, so the connect can finish.
        engines[0].Lists[0].Answer.SetResult([]);
        await connecting;

        // Reload and Go each list on the old engine, as Lists[1] and Lists[2], and both stay
        // pending while the reconnect starts.
        var reloading = model.ReloadAsync();
        var going = model.GoAsync("/gone");
        var reconnecting = model.ConnectAsync(Peers.Server(ConnectionType.Sftp), null);
        engines[1].Lists[0].Answer.SetResult([new RemoteItem("new", RemoteKind.File, 1)]);
        await reconnecting;
        // The old engine answers only after the reconnect is done: one stale item and one lost
        // connection.
        engines[0].Lists[1].Answer.SetResult([new RemoteItem("stale", RemoteKind.File, 1)]);
        engines[0].Lists[2].Answer.SetException(new FileEngineException(FileProblem.ConnectionLost));

        // The abandoned Go returns false, the stale listing and its error are ignored, and the
        // model shows the new engine's "/" with "new".
        Assert.False(await going);
        await reloading;
        Assert.Equal((FileBrowserModel.Phases.Ready, "/", "new"), (model.Phase, model.Path, model.Items.Single().Name));
        Assert.Empty(problems);
    }

    /// <summary>An engine whose listings wait until the test answers them.</summary>
    private sealed class Waiting : IFileEngine
    {
        /// <summary>
        /// Each ListAsync call adds its folder and a pending answer here, in call order.
        /// </summary>
        public readonly List<(string Folder, TaskCompletionSource<IReadOnlyList<RemoteItem>> Answer)> Lists = [];

        public bool HandlesFolders => true;

        /// <summary>
        /// Connecting finishes at once at "/".
        /// </summary>
        public Task<string> ConnectAsync(string? password, CancellationToken cancel = default) => Task.FromResult("/");

        public Task<IReadOnlyList<RemoteItem>> ListAsync(string folder, CancellationToken cancel = default)
        {
            Lists.Add((folder, new TaskCompletionSource<IReadOnlyList<RemoteItem>>()));
            return Lists[^1].Answer.Task;
        }

        /// <summary>
        /// The tests use only connecting and listing, so the other operations throw
        /// NotSupportedException.
        /// </summary>
        public Task DownloadAsync(RemoteItem item, string folder, string localPath, IProgress<long>? progress = null, CancellationToken cancel = default) => throw new NotSupportedException();

        public Task UploadAsync(string localPath, string folder, IProgress<long>? progress = null, CancellationToken cancel = default) => throw new NotSupportedException();

        public Task MakeFolderAsync(string name, string folder, CancellationToken cancel = default) => throw new NotSupportedException();

        public Task RenameAsync(RemoteItem item, string folder, string newName, CancellationToken cancel = default) => throw new NotSupportedException();

        public Task DeleteAsync(RemoteItem item, string folder, CancellationToken cancel = default) => throw new NotSupportedException();

        public void Disconnect()
        {
        }

        public void Dispose()
        {
        }
    }
}
