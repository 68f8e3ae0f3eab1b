using System.Text.Json;
using System.Text.Json.Nodes;

namespace RemoteConnections.Core;

/// <summary>
/// Keeps the settings <see cref="ISyncedSettings"/> exports in one file in a shared folder, so
/// every machine syncing with that folder has the same. The newer side wins: a change made here
/// goes into the file unless the file was changed later elsewhere, and a file changed elsewhere
/// is taken over.
/// </summary>
public sealed class SettingsSyncEngine : IDisposable
{
    // Local changes wait this long before they are written, so a run of them writes once.
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);
    // The part of the file only machines of this system read.
    private const string SystemPart = "windows";

    private readonly string _product;
    private readonly string _version;
    private readonly ISyncedSettings _settings;
    private readonly ISettingsSyncState _state;
    private readonly TimeProvider _time;
    private readonly ITimer _timer;
    private readonly object _gate = new();
    private DateTimeOffset? _changed;   // when the local change not yet written was made
    private bool _disposed;

    public SettingsSyncEngine(string product, string version, ISyncedSettings settings, ISettingsSyncState state,
        TimeProvider? time = null)
    {
        _product = product;
        _version = version;
        _settings = settings;
        _state = state;
        _time = time ?? TimeProvider.System;
        // The timer starts disarmed; only a local change arms it.
        _timer = _time.CreateTimer(_ => Flush(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Where the last check got to.</summary>
    public SettingsSyncStatus Status { get; private set; }

    /// <summary>Raised, on the thread that checked, when the status or the last sync time changes.</summary>
    public event Action? StatusChanged;

    /// <summary>Whether the folder already holds settings, which turning sync on would meet.</summary>
    public bool FolderHasSettings(string folder) => File.Exists(FileIn(folder));

    /// <summary>Syncs once at start-up, when sync is on.</summary>
    public void Start() => Sync(force: false, keep: false, take: true);

    /// <summary>Takes over the file if it changed since it was last read, and writes changes made here.</summary>
    public void Read() => Sync(force: false, keep: false, take: true);

    /// <summary>Like <see cref="Read"/>, but reads the file even when its date is unchanged.</summary>
    public void SyncNow() => Sync(force: true, keep: false, take: true);

    /// <summary>
    /// Turns sync on with a folder: adopting takes the settings the folder holds, otherwise this
    /// machine's settings are written there. A folder without settings gets this machine's.
    /// </summary>
    public void Enable(string folder, bool adopt)
    {
        lock (_gate)
        {
            _state.Folder = folder;
            _state.Enabled = true;
            // A date read from another folder says nothing about this one.
            _state.LastModified = null;
            _changed = null;
        }
        Sync(force: true, keep: !adopt, take: true);
    }

    /// <summary>Turns sync off; a change not yet written is dropped, the folder is remembered.</summary>
    public void Disable()
    {
        lock (_gate)
        {
            _state.Enabled = false;
            _changed = null;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        Sync(force: false, keep: false, take: false);
    }

    /// <summary>Records a change to a synced setting, written shortly after or by <see cref="Flush"/>.</summary>
    public void LocalChanged()
    {
        lock (_gate)
        {
            if (_disposed || !_state.Enabled)
                return;
            _changed = _time.GetUtcNow();
            _timer.Change(Quiet, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Writes a change made here now. It never takes the file over (it may run on any thread), so
    /// a file changed later elsewhere is left for the next <see cref="Read"/>.
    /// </summary>
    public void Flush()
    {
        lock (_gate)
        {
            if (_changed is null)
                return;
        }
        Sync(force: false, keep: false, take: false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer.Dispose();
        }
    }

    private string FileIn(string folder) => Path.Combine(folder, _product + ".settings.json");

    private void Sync(bool force, bool keep, bool take)
    {
        bool changed;
        lock (_gate)
        {
            if (_disposed)
                return;
            var before = (Status, _state.LastSynced);
            Status = Check(force, keep, take);
            changed = before != (Status, _state.LastSynced);
        }
        // Raised outside the lock, so a handler may call back in.
        if (changed)
            StatusChanged?.Invoke();
    }

    private SettingsSyncStatus Check(bool force, bool keep, bool take)
    {
        if (!_state.Enabled)
            return SettingsSyncStatus.Off;
        string? folder = _state.Folder;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return SettingsSyncStatus.WaitingForFolder;
        string file = FileIn(folder);
        try
        {
            if (keep || !File.Exists(file))
            {
                Write(file);
                return SettingsSyncStatus.Synced;
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(file));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new JsonException("The settings file holds no settings.");
            DateTimeOffset? modified = root.TryGetProperty("modified", out var date)
                && date.TryGetDateTimeOffset(out var at) ? at : null;
            // The file wins when it changed since it was last seen and no later change was made here.
            if ((force || modified != _state.LastModified) && !(_changed > modified))
            {
                if (!take)
                    return Status;
                Take(root, modified);
            }
            else if (_changed is not null)
                Write(file);
            return SettingsSyncStatus.Synced;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return SettingsSyncStatus.CannotRead;
        }
    }

    private void Write(string file)
    {
        var (shared, system) = _settings.Export();
        var modified = _time.GetUtcNow();
        var root = new JsonObject
        {
            ["product"] = _product,
            ["version"] = _version,
            ["modified"] = modified,
            ["id"] = _state.SyncId ??= Guid.NewGuid().ToString("D"),
            ["shared"] = new JsonObject(shared),
            [SystemPart] = new JsonObject(system),
        };
        // Written beside it and moved over it, so another machine never reads half a file.
        string temp = file + ".tmp";
        try
        {
            File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, file, overwrite: true);
        }
        finally { File.Delete(temp); }
        Done(modified);
    }

    private void Take(JsonElement root, DateTimeOffset? modified)
    {
        _settings.Import(Part(root, "shared"), Part(root, SystemPart));
        if (root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
            _state.SyncId = id.GetString();
        Done(modified);
    }

    // A missing or non-object part reads as empty; a repeated name keeps its last value.
    private static Dictionary<string, JsonElement> Part(JsonElement root, string name)
    {
        var values = new Dictionary<string, JsonElement>();
        if (root.TryGetProperty(name, out var part) && part.ValueKind == JsonValueKind.Object)
            foreach (var property in part.EnumerateObject())
                values[property.Name] = property.Value;
        return values;
    }

    // The file now agrees with this machine: its date is remembered, so it is not taken again,
    // and the change notices of settings just taken over are dropped.
    private void Done(DateTimeOffset? modified)
    {
        _changed = null;
        _state.LastModified = modified;
        _state.LastSynced = _time.GetUtcNow();
    }
}
