using System.IO;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Platform;

namespace RemoteConnections.Main;

/// <summary>One place the application keeps its connections together with the foldered libraries of it.</summary>
public sealed partial class Workspace : IDisposable
{
    readonly Preferences _preferences;
    readonly Dispatcher _dispatcher;
    readonly Func<string, bool> _recycle;
    readonly bool _readOnly;
    List<Location> _locations = [];
    bool _reloadQueued;

    /// <summary><paramref name="recycle"/> receives the file path of a deleted connection; delivering it
    /// is the caller's business. <paramref name="readOnly"/> refuses every write to the disk.</summary>
    public Workspace(Preferences preferences, Dispatcher dispatcher, Func<string, bool> recycle,
                     bool readOnly = false)
    {
        _preferences = preferences;
        _dispatcher = dispatcher;
        _recycle = recycle;
        _readOnly = readOnly;
        Open();
    }

    /// <summary>The libraries currently open, in the order the foldered list shows them.</summary>
    public IReadOnlyList<Location> Locations => _locations;

    /// <summary>Whether nothing may be changed - neither a connection nor anything in the settings.</summary>
    public bool ReadOnly => _readOnly;

    /// <summary>Some connection among the locations changed: a refresh of what the window shows.</summary>
    public event Action? Changed;

    /// <summary>The whole workspace was re-read, and every window of the application should re-read itself.</summary>
    public event Action? Reloaded;

    /// <summary>One of the connection files could not be read when the workspace was re-read.</summary>
    public event Action<LibraryProblem>? Problem;

    /// <summary>Re-reads the settings and puts the libraries in this order.</summary>
    void Open()
    {
        foreach (Location location in _locations)
            location.Dispose();
        // Cleared before the loop, so the overlap test below only compares against locations
        // opened in this pass.
        _locations = [];

        foreach (LocationSetting setting in _preferences.Locations)
        {
            // A setting whose directory overlaps one already opened is skipped, so the earlier
            // entry in the settings wins and no file belongs to two libraries.
            if (_locations.Any(l => Core.Locations.Overlap(l.Root, setting.Path)))
                continue;   // the directory overlaps one already open

            ConnectionLibrary library = new(setting.Path, _recycle, _readOnly);
            Location location = new(setting, library);
            // The library's events are forwarded before the first read, so whatever that read
            // raises already reaches the workspace's listeners.
            library.Changed += () => Changed?.Invoke();
            library.InUse = path => SessionManager.Shared.Find(path) is not null;
            library.Problem += problem => Problem?.Invoke(problem);
            library.Reload();
            // Watching starts only after the first read, so the read itself does not queue a
            // reload.
            location.Watch(QueueReload);

            _locations.Add(location);
        }
    }

    /// <summary>Discards the in-memory connections and reads the files once more - the double-click of a pane.</summary>
    public void Reload()
    {
        foreach (Location location in _locations)
        {
            location.Library.Reload();
            // Watching is renewed after every read, as the folders may have changed with the
            // files.
            location.Watch(QueueReload);
        }

        Reloaded?.Invoke();
    }

    void QueueReload()
    {
        // Watchers may call this from other threads; the flag under the lock lets a burst of file
        // changes queue a single reload.
        lock (this)
        {
            if (_reloadQueued)
                return;
            _reloadQueued = true;
        }

        // Background priority lets pending input and rendering run first, so the reload lands
        // after a burst of file events has settled.
        _dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before reloading, so a change that arrives during the reload
            // queues one more pass and is not lost.
            lock (this)
                _reloadQueued = false;
            Reload();
        }, DispatcherPriority.Background);
    }

    /// <summary>The location whose root is this one, or null.</summary>
    public Location? Find(string root) =>
        _locations.FirstOrDefault(l => ConnectionLibrary.PathComparer.Equals(l.Root, root));

    /// <summary>The location whose root is this path or a directory above it.</summary>
    public Location? LocationOf(string path)
    {
        // Normalised first, so a relative path or one containing ".." still matches a root.
        string full = Path.GetFullPath(path);
        return _locations.FirstOrDefault(l =>
            ConnectionLibrary.PathComparer.Equals(l.Root, full) ||
            full.StartsWith(l.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The connection at this file path together with the location it is in, if there is one.</summary>
    public (Location Location, Connection Connection)? FindConnection(string path)
    {
        foreach (Location location in _locations)
        {
            Connection? connection = location.Library.Find(path);
            if (connection is not null)
                return (location, connection);
        }

        return null;
    }

    /// <summary>Every connection of every location, in the order the locations are listed in.</summary>
    public IEnumerable<(Location Location, Connection Connection)> Connections =>
        _locations.SelectMany(l => l.Library.Connections.Select(c => (Location: l, Connection: c)));

    /// <summary>The users named by the connections of all locations, alphabetically, as the login prompt asks for.</summary>
    /// <para><paramref name="also"/> adds one more to the list - the user a connection is about to be imported
    /// with, which no location knows by name yet.</para>
    public IReadOnlyList<string> Users(string? also = null) =>
        [.. _locations.SelectMany(l => l.Library.Users(also))
                      .Distinct(StringComparer.Ordinal)
                      .Order(NaturalComparer.Instance)];

    /// <summary>How many connections of all locations would be discarded if <paramref name="user"/> were removed.</summary>
    public int ConnectionCount(string user) => _locations.Sum(l => l.Library.ConnectionCount(user));

    /// <summary>Changes the user's name in every connection of every location, and the default name in
    /// the settings with it; returns how many connections in all were renamed.</summary>
    public int RenameUser(string oldName, string newName)
    {
        // A name that is blank or unchanged after trimming renames nothing and returns 0.
        string clean = newName.Trim();
        if (clean.Length == 0 || clean == oldName)
            return 0;

        // Libraries whose directory no longer exists are left out of the rename.
        int count = _locations.Where(l => l.Library.Exists).Sum(l => l.Library.RenameUser(oldName, clean));
        // The stored credentials follow the new name, so saved passwords keep matching the renamed
        // user.
        CredentialStore.Rename(oldName, clean);

        if (_preferences.DefaultUser == oldName)
            _preferences.DefaultUser = clean;
        return count;
    }

    /// <summary>Moves the connections to this folder of that library - the drag of a tree.
    /// Re-reads every other library, since it may hold some of them still.</summary>
    public void Move(IEnumerable<string> files, Location target, string folder)
    {
        // Files that are not connections are dropped; if none remain, nothing moves and no library
        // is re-read.
        List<string> moved = [.. files.Where(IsConnection)];
        if (moved.Count == 0)
            return;

        target.Library.Move(moved, folder);
        foreach (Location location in _locations.Where(l => l != target))
            location.Library.Reload();
    }

    /// <summary>Why this directory may not become a location of the workspace - or null if it may.</summary>
    public LocationProblem? Check(string path)
    {
        if (!Directory.Exists(path))
            return LocationProblem.Missing;
        if (_locations.Any(l => Core.Locations.Overlap(l.Root, path)))
            return LocationProblem.Overlaps;
        return null;
    }

    /// <summary>Lists a directory as a location of its own. The connection files already made there are
    /// found by the library itself. Returns null if the directory cannot be used, <see cref="Check"/> saying why.</summary>
    public Location? Add(string path)
    {
        if (Check(path) is not null)
            return null;

        // Stored without a trailing separator so it compares equal to the root that Find looks up.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        _preferences.Locations =
        [
            .. _preferences.Locations,
            new LocationSetting(Core.Locations.DefaultName(full), full),
        ];

        // Every location is reopened so the new one takes its place in the settings order.
        Open();
        Changed?.Invoke();
        return Find(full);
    }

    /// <summary>Names a location - what its pane of the tree shows above the connections it holds.</summary>
    public void Rename(Location location, string name)
    {
        name = name.Trim();
        if (name.Length == 0 || name == location.Name)
            return;

        // Settings are matched by full path, as a stored path may be relative or spelled
        // differently from the root.
        _preferences.Locations = [.. _preferences.Locations.Select(s =>
            ConnectionLibrary.PathComparer.Equals(Path.GetFullPath(s.Path), location.Root)
                ? s with { Name = name }
                : s)];

        // The open location is updated in place; no reopen is needed, since only the name changed.
        location.Setting = location.Setting with { Name = name };
        Changed?.Invoke();
    }

    /// <summary>Takes a location out of the settings,
    /// which removes its name and its colour with it; the files it holds stay where they are.</summary>
    public void Remove(Location location)
    {
        _preferences.Locations = [.. _preferences.Locations
            .Where(s => !ConnectionLibrary.PathComparer.Equals(Path.GetFullPath(s.Path), location.Root))];

        // Reopened from the settings so the remaining locations no longer overlap-check against
        // the removed one.
        Open();
        Changed?.Invoke();
    }

    /// <summary>Whether the path names a connection file, judged by its extension.</summary>
    public static bool IsConnection(string path) => ConnectionTypes.FromExtension(Path.GetExtension(path)) is not null;

    /// <summary>Releases the watchers of the connection folders of the locations.</summary>
    public void Dispose()
    {
        // Releases the watchers; the list is emptied so a second call does nothing.
        foreach (Location location in _locations)
            location.Dispose();

        _locations = [];
    }
}
