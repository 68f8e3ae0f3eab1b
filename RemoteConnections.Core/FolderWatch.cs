/*
 * Watches a directory tree and collapses bursts of file and directory events into one Changed
 * event. Each created, changed, deleted or renamed path inside the root, and each watcher error,
 * calls Poke. Poke restarts a one-shot timer for Quiet, so Changed fires once only after events
 * stop for that long. Poke, Fire and Dispose share a lock on _gate, so the timer is never rearmed
 * after disposal.
 */
namespace RemoteConnections.Core;

// Changes under the connections folder, at any depth, coalesced into one notification.
public sealed class FolderWatch : IDisposable
{
    public TimeSpan Quiet { get; init; } = TimeSpan.FromMilliseconds(400);

    public event Action? Changed;

    private readonly string _root;
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private bool _disposed;

    public FolderWatch(string root)
    {
        // Trimming the trailing separator lets Counts check the character right after the root.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The timer is created unarmed, and only Poke arms it.
        _timer = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
        _watcher = new FileSystemWatcher(_root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024,
        };
        
        _watcher.Created += OnEvent;
        _watcher.Changed += OnEvent;
        _watcher.Deleted += OnEvent;
        // A rename counts if either its old or its new path is in the tree, so moves into and out
        // of the folder both notify.
        _watcher.Renamed += (_, e) => { if (Counts(e.FullPath) || Counts(e.OldFullPath)) Poke(); };
        _watcher.Error += (_, _) => Poke(); // Events may have been lost.
        _watcher.EnableRaisingEvents = true;
    }

    private void OnEvent(object sender, FileSystemEventArgs e) { if (Counts(e.FullPath)) Poke(); }

    // Only the root itself and paths below it count.
    private bool Counts(string path) =>
        path.StartsWith(_root, StringComparison.OrdinalIgnoreCase)
        && (path.Length == _root.Length || path[_root.Length] == Path.DirectorySeparatorChar);

    /// <summary>
    /// Each call pushes the deadline back; with the default Quiet, events at 0 and 300 ms give one
    /// Changed at about 700 ms.
    /// </summary>
    private void Poke()
    {
        lock (_gate)
            if (!_disposed) _timer.Change(Quiet, Timeout.InfiniteTimeSpan);
    }

    private void Fire()
    {
        lock (_gate) if (_disposed) return;
        // The handler runs on a timer thread, outside the lock.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        lock (_gate) { _disposed = true; _timer.Dispose(); }
        _watcher.Dispose();
    }
}
