namespace RemoteConnections.Files;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RemoteConnections.Core.Terminal;

/// <summary>
/// The browser as plain state on the UI thread: connect, navigate a path, download the selection,
/// upload files, and make/rename/delete in the folder on screen. Drive, prompts and progress
/// ticking are the view's job.
/// </summary>
public sealed class FileBrowserModel : IDisposable
{
    /// <summary>Where the connection attempt stands.</summary>
    public enum Phases
    {
        /// <summary>Going over — no listing yet, nothing to choose.</summary>
        Connecting,

        /// <summary>Connected; <see cref="FileBrowserModel.Items"/> is the folder at <see cref="FileBrowserModel.Path"/>.</summary>
        Ready,

        /// <summary>The attempt gave up; <see cref="FileBrowserModel.Failure"/> says why.</summary>
        Failed,
    }

    /// <summary>Makes one engine per connection (or a fake, in tests).</summary>
    private readonly Func<FileServer, IFileEngine> _makeEngine;

    /// <summary>The live engine, or null before the first connect and after a disconnect.</summary>
    private IFileEngine? _engine;

    /// <summary>Listings going on — for the spinner, not for disabling everything.</summary>
    private int _loads;

    private bool _disposed;

    public FileBrowserModel(Func<FileServer, IFileEngine> makeEngine) => _makeEngine = makeEngine;

    /// <summary>Connection progress.</summary>
    public Phases Phase { get; private set; } = Phases.Connecting;

    /// <summary>Why connecting failed; null unless <see cref="Phase"/> is Failed.</summary>
    public FileEngineException? Failure { get; private set; }

    /// <summary>The server behind the browser (what connecting was given).</summary>
    public FileServer? Server { get; private set; }

    /// <summary>The folder on screen; "/" until the server's home is known.</summary>
    public string Path { get; private set; } = "/";

    /// <summary>The folder's contents.</summary>
    public IReadOnlyList<RemoteItem> Items { get; private set; } = [];

    /// <summary>True while a listing is in flight.</summary>
    public bool Loading => _loads > 0;

    private readonly List<FileTransfer> _transfers = [];

    /// <summary>Downloads and uploads — still going and finished, newest first.</summary>
    public IReadOnlyList<FileTransfer> Transfers => _transfers;

    /// <summary>Whether the engine handles folders; true while there is no engine.</summary>
    public bool HandlesFolders => _engine?.HandlesFolders ?? true;

    /// <summary>Where downloads go, asked fresh as each one starts.</summary>
    public Func<string>? DownloadsFolder { get; set; }

    /// <summary>Shows a finished download that was opened from a row; null shows nothing.</summary>
    public Action<string>? Reveal { get; set; }

    /// <summary>The folder above the one on screen.</summary>
    public string ParentPath => RemotePath.Parent(Path);

    /// <summary>Anything about the browser changed.</summary>
    public event Action? Changed;

    /// <summary>
    /// The transfers changed on their own — a tick of <see cref="FileTransfer.Copied"/>, one going
    /// over, one done. The transfers line has its own event so the view can redraw it without the
    /// rest of the browser.
    /// </summary>
    public event Action? TransfersChanged;

    /// <summary>
    /// Something went wrong but the browser can carry on — the view says so and the picture stays.
    /// A connection that went down still ends in <see cref="Failure"/>.
    /// </summary>
    public event Action<FileEngineException>? Problem;

    /// <summary>Connects, given the password if the server wants one.</summary>
    /// <param name="returnTo">A place tried before the home one — Back.</param>
    public async Task ConnectAsync(
        FileServer server,
        string? password,
        string? returnTo = null)
    {
        // A disposed browser connects no more.
        if (_disposed)
        {
            return;
        }

        // A previous engine is dropped before the new one is made, so at most one connection is
        // ever live.
        _engine?.Dispose();
        Server = server;
        // The engine is kept in a local so every await below can compare it with the field and
        // tell whether a Disconnect or a newer connect replaced it meanwhile.
        var engine = _makeEngine(server);
        _engine = engine;
        Failure = null;
        Phase = Phases.Connecting;
        Changed?.Invoke();

        try
        {
            // An empty home falls back to "/" below, so Path is never empty.
            var home = await engine.ConnectAsync(password);

            // Disconnected or replaced meanwhile: nothing left to tell anyone.
            if (!ReferenceEquals(engine, _engine))
            {
                return;
            }

            Path = home.Length > 0 ? home : "/";
            Items = [];
            var listed = false;

            // Back: the place before, if it can still be listed — otherwise the home folder.
            if (returnTo is not null && returnTo != Path)
            {
                // A folder that can no longer be listed is not an error here: the browser quietly
                // stays at the home folder and lists that instead.
                try
                {
                    Items = await engine.ListAsync(returnTo);
                    Path = returnTo;
                    listed = true;
                }
                catch (FileEngineException)
                {
                }

                // The listing awaited above may have outlived this connection; checked again so a
                // stale engine never marks the browser Ready.
                if (!ReferenceEquals(engine, _engine))
                {
                    return;
                }
            }

            // Ready is announced before the home folder is listed, so the view leaves the
            // connecting state while the first listing still shows as loading.
            Phase = Phases.Ready;
            Changed?.Invoke();

            if (!listed)
            {
                await ReloadAsync();
            }
        }
        catch (Exception error)
        {
            // A failure from an engine that was already replaced belongs to nobody; reporting it
            // would overwrite the newer connection's state.
            if (!ReferenceEquals(engine, _engine))
            {
                return;
            }

            engine.Dispose();
            Failure = Wrap(error);
            Phase = Phases.Failed;
            Changed?.Invoke();
        }
    }

    /// <summary>Hangs up, if connected.</summary>
    public void Disconnect()
    {
        // The field is cleared before Dispose, so anything that reacts to the engine going down
        // already sees no engine.
        var engine = _engine;
        _engine = null;
        engine?.Dispose();
    }

    /// <summary>Hangs up for good.</summary>
    public void Dispose()
    {
        _disposed = true;
        Disconnect();
    }

    /// <summary>The live engine, or the not-connected error.</summary>
    private IFileEngine Engine => _engine ?? throw new FileEngineException(FileProblem.Failed, "Not connected.");

    /// <summary>Anything else, as the one error type the view shows.</summary>
    private static FileEngineException Wrap(Exception error) =>
        error as FileEngineException ?? new FileEngineException(FileProblem.Failed, error.Message, error);

    /// <summary>A failure after connecting — a lost connection fails the browser, the rest are reported as problems.</summary>
    private void Report(Exception error, IFileEngine engine)
    {
        // A failure from a connection already hung up or replaced belongs to nobody, so nothing
        // is said.
        if (!ReferenceEquals(engine, _engine))
        {
            return;
        }

        var failure = Wrap(error);
        if (failure.Problem == FileProblem.ConnectionLost)
        {
            // Only the first lost connection is reported; later failures from the same drop keep
            // the original Failure.
            if (Phase == Phases.Failed)
            {
                return;
            }

            Failure = failure;
            Phase = Phases.Failed;
            Changed?.Invoke();
        }
        else
        {
            Problem?.Invoke(failure);
        }
    }

    /// <summary>Asks again for the folder on screen — after a change made elsewhere (an upload).</summary>
    public async Task ReloadAsync()
    {
        if (_engine is null)
        {
            return;
        }

        // The folder is captured so a listing that finishes after the user has moved elsewhere
        // does not replace the newer folder's items.
        var folder = Path;
        var engine = Engine;
        // A counter rather than a flag: overlapping listings keep Loading true until the last one
        // ends.
        _loads++;
        Changed?.Invoke();

        try
        {
            var items = await engine.ListAsync(folder);
            if (folder == Path && ReferenceEquals(engine, _engine))
            {
                Items = items;
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Report(error, engine);
        }
        finally
        {
            _loads--;
            Changed?.Invoke();
        }
    }

    /// <summary>Goes to a folder by path; stays put when it can't be read.</summary>
    public async Task<bool> GoAsync(string path)
    {
        if (_engine is null)
        {
            return false;
        }

        // Blank input means the root, so a listing is never asked for an empty path.
        path = path.Trim();
        if (path.Length == 0)
        {
            path = "/";
        }

        var engine = Engine;
        _loads++;
        Changed?.Invoke();

        try
        {
            var items = await engine.ListAsync(path);
            // Path and Items change together only after a successful listing on the live
            // connection; on failure or a reconnect meanwhile the browser stays where it was.
            if (!ReferenceEquals(engine, _engine))
            {
                return false;
            }

            Path = path;
            Items = items;
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Report(error, engine);
            return false;
        }
        finally
        {
            _loads--;
            Changed?.Invoke();
        }
    }

    /// <summary>A click on a row: folders go in, anything else is a download.</summary>
    public async Task OpenAsync(RemoteItem item)
    {
        if (_engine is null)
        {
            return;
        }

        var path = RemotePath.Join(Path, item.Name);
        switch (item.Kind)
        {
            case RemoteKind.Folder:
                await GoAsync(path);
                break;

            // A link may be either one: try it as a folder (servers follow folder links), and
            // download the file when it turns out not to be.
            case RemoteKind.Link:
                var engine = Engine;
                _loads++;
                Changed?.Invoke();
                // Any failure to list is taken to mean the link is not a folder, so the error is
                // swallowed and the link is downloaded as a file instead.
                IReadOnlyList<RemoteItem>? listed = null;
                try
                {
                    listed = await engine.ListAsync(path);
                }
                catch (FileEngineException)
                {
                }
                finally
                {
                    // The counter is dropped before the download starts so the spinner does not
                    // stay on through the transfer.
                    _loads--;
                }

                // A reconnect meanwhile leaves the new connection's folder on screen.
                if (!ReferenceEquals(engine, _engine))
                {
                    Changed?.Invoke();
                }
                else if (listed is not null)
                {
                    Path = path;
                    Items = listed;
                    Changed?.Invoke();
                }
                else
                {
                    Changed?.Invoke();
                    await DownloadAsync([item with { Kind = RemoteKind.File }], DownloadsHere(), reveal: true);
                }

                break;

            default:
                await DownloadAsync([item], DownloadsHere(), reveal: true);
                break;
        }
    }

    /// <summary>The downloads folder — the place handed in, asked fresh each time.</summary>
    private string DownloadsHere() =>
        DownloadsFolder?.Invoke() ?? throw new InvalidOperationException("No Downloads folder was given.");

    /// <summary>Downloads entries of the current folder into the folder handed in.</summary>
    public Task DownloadAsync(IReadOnlyList<RemoteItem> items) => DownloadAsync(items, DownloadsHere(), reveal: false);

    /// <summary>Downloads entries of the current folder into a folder.</summary>
    public Task DownloadAsync(IReadOnlyList<RemoteItem> items, string folder, bool reveal)
    {
        if (_engine is null)
        {
            return Task.CompletedTask;
        }

        // Folder and engine are taken now; the copies run later and must not follow navigation or
        // a reconnect.
        var from = Path;
        var engine = Engine;

        // Each row gets its transfer right away; the copying runs on its own and the tasks are
        // awaited together.
        var tasks = new List<Task>();
        foreach (var item in items)
        {
            var transfer = new FileTransfer(item.Name, false, item.IsFolder ? 0 : item.Size);
            _transfers.Insert(0, transfer);

            // The place on disk is worked out here — under its name, a number added when that is
            // taken. The file or folder is made there at once, so two at once with one name land
            // on different ones.
            string target;
            try
            {
                // Creating the target right away reserves the name, so LocalNames.Unique picks a
                // different name for a second item of the same name in this batch.
                Directory.CreateDirectory(folder);
                target = LocalNames.Unique(folder, item.Name);
                if (item.IsFolder)
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    // A zero-length file is enough to hold the name; the download fills it later.
                    new FileStream(target, FileMode.CreateNew).Dispose();
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A local failure fails only this row; the other items still go ahead.
                Finish(transfer, new FileEngineException(FileProblem.Failed, error.Message, error));
                continue;
            }

            transfer.LocalPath = target;
            tasks.Add(Copy(
                transfer,
                async progress =>
                {
                    await engine.DownloadAsync(item, from, target, progress);
                    if (reveal)
                    {
                        Reveal?.Invoke(target);
                    }
                },
                cleanUp: () => RemoveEmpty(target)));
        }

        TransfersChanged?.Invoke();
        // The returned task ends once all copies have ended; Copy catches every failure, so
        // WhenAll itself does not throw.
        return Task.WhenAll(tasks);
    }

    /// <summary>Takes back what a failed transfer left — a file, or a folder left empty, quietly.</summary>
    private static void RemoveEmpty(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Uploads files or folders into the current folder.</summary>
    public async Task UploadAsync(IReadOnlyList<string> paths)
    {
        if (_engine is null || paths.Count == 0)
        {
            return;
        }

        // Target folder and engine are fixed now, so navigating during the uploads does not change
        // where files go.
        var into = Path;
        var engine = Engine;

        // Each dropped file or folder gets its transfer right away, as the downloads do; then
        // they copy one after another and the listing refreshes once for all.
        var jobs = paths
            .Select(path => System.IO.Path.TrimEndingDirectorySeparator(path))
            .Select(p => (path: p, transfer: new FileTransfer(
                System.IO.Path.GetFileName(p), true, File.Exists(p) ? new FileInfo(p).Length : 0)))
            .ToList();
        foreach (var (_, transfer) in jobs)
        {
            _transfers.Insert(0, transfer);
        }

        TransfersChanged?.Invoke();

        foreach (var (path, transfer) in jobs)
        {
            // Uploads run one at a time, unlike downloads; a failure is recorded on its row and
            // the rest continue.
            await Copy(transfer, progress => engine.UploadAsync(path, into, progress), null);
        }

        // Still in the same folder on the same connection, the folder is asked for again.
        if (into == Path && ReferenceEquals(engine, _engine))
        {
            await ReloadAsync();
        }
    }

    /// <summary>Shows a transfer while it runs and how it ended, then says so.</summary>
    private async Task Copy(
        FileTransfer transfer,
        Func<IProgress<long>, Task> work,
        Action? cleanUp)
    {
        // Progress posts back to the context it was created on, so ticks update the transfer on
        // the UI thread.
        var progress = new Progress<long>(copied =>
        {
            // Ticks that come after the transfer ended are not counted.
            if (transfer.State != FileTransfer.States.Running)
            {
                return;
            }

            transfer.Copied = copied;
            TransfersChanged?.Invoke();
        });

        try
        {
            await work(progress);
            transfer.State = FileTransfer.States.Done;

            // A known size shows as fully copied at the end.
            if (transfer.Size > 0)
            {
                // A size of 0 is left alone, since folders and unknown sizes have nothing to fill
                // up to.
                transfer.Copied = transfer.Size;
            }

            TransfersChanged?.Invoke();
        }
        catch (Exception error)
        {
            // Local leftovers are removed before the row is marked Failed.
            cleanUp?.Invoke();
            Finish(transfer, Wrap(error));
        }
    }

    /// <summary>How a transfer ended, said where the view sees it.</summary>
    private void Finish(FileTransfer transfer, FileEngineException error)
    {
        transfer.State = FileTransfer.States.Failed;
        transfer.Error = error;
        TransfersChanged?.Invoke();
    }

    /// <summary>Forgets the transfers that have ended.</summary>
    public void ClearTransfers()
    {
        // Running transfers stay, so their rows keep receiving progress.
        _transfers.RemoveAll(t => t.State != FileTransfer.States.Running);
        TransfersChanged?.Invoke();
    }

    /// <summary>Does a change in the current folder and asks it again after.</summary>
    private async Task Change(Func<IFileEngine, string, Task> work)
    {
        if (_engine is null)
        {
            return;
        }

        var engine = Engine;
        try
        {
            await work(engine, Path);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Report(error, engine);
        }

        // The folder is listed again even after a failure, so the view shows what the server
        // actually holds.
        await ReloadAsync();
    }

    /// <summary>Makes a folder in the current one.</summary>
    public Task MakeFolderAsync(string name) =>
        Change((engine, folder) => engine.MakeFolderAsync(name, folder));

    /// <summary>Renames an entry of the current folder.</summary>
    public Task RenameAsync(RemoteItem item, string name) =>
        Change((engine, folder) => engine.RenameAsync(item, folder, name));

    /// <summary>Deletes entries of the current folder.</summary>
    public Task DeleteAsync(IReadOnlyList<RemoteItem> items) =>
        Change(async (engine, folder) =>
        {
            // Deletes go in order and stop at the first failure; entries already deleted stay
            // deleted, and the reload shows them gone.
            foreach (var item in items)
            {
                await engine.DeleteAsync(item, folder);
            }
        });

    /// <summary>Is this fit as an entry's name — not empty, no slash, no control characters, no dot names.</summary>
    public static bool IsValidName(string name) =>
        name.Trim().Length > 0
        && !name.Contains('/')
        && !name.Any(char.IsControl)
        && name.Trim() is not (".." or ".");
}
