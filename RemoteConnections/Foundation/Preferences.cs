using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RemoteConnections.Core;
using RemoteConnections.Direct;

namespace RemoteConnections.Foundation;

/// <summary>The user's remembered choices.</summary>
/// <remarks>One JSON file in the settings folder, written back whenever a value changes.</remarks>
public sealed class Preferences : INotifyPropertyChanged
{
    /// <summary>The locations at their last visit.</summary>
    public IReadOnlyList<LocationSetting> Locations
    {
        get;
        // A null list is stored as empty, so readers never see null; an equal sequence in a new
        // list neither saves nor notifies.
        set => Set(ref field, value ?? [], SequenceEqual);
    } = [];

    /// <summary>The content language, or empty to follow the system.</summary>
    public string Language { get => field; set => Set(ref field, value); }

    /// <summary>The theme: <c>system</c>, <c>light</c> or <c>dark</c>.</summary>
    public string Appearance
    {
        get;
        // Any other text, null included, is stored as "system", so a hand-edited file cannot leave
        // the theme undefined.
        set => Set(ref field, value is "light" or "dark" ? value : "system");
    } = "system";

    /// <summary>The expanded folder names, remembered so the tree opens as it was left.</summary>
    public IReadOnlyList<string> ExpandedFolders { get => field; set => Set(ref field, value, SequenceEqual); }

    /// <summary>The width of the folder tree panel.</summary>
    /// <remarks>Clamped to a sensible range on the way in, so a stray value can never strand the panel.</remarks>
    public double TreeWidth { get => field; set => Set(ref field, System.Math.Clamp(value, 220, 520)); } = 300;

    /// <summary>The user name a new connection starts with.</summary>
    public string DefaultUser { get => field; set => Set(ref field, value ?? ""); } = "";

    /// <summary>The folder a new connection is created in.</summary>
    public string DefaultFolder { get => field; set => Set(ref field, value ?? ""); } = "";

    /// <summary>The default for <see cref="ConnectionSettings.FullScreen"/> on a new connection.</summary>
    public bool NewFullScreen { get => field; set => Set(ref field, value); }

    /// <summary>The default for <see cref="ConnectionSettings.DynamicResolution"/> on a new connection.</summary>
    public bool NewDynamicResolution { get => field; set => Set(ref field, value); } = true;

    /// <summary>The default for <see cref="ConnectionSettings.Clipboard"/> on a new connection.</summary>
    public bool NewClipboard { get => field; set => Set(ref field, value); } = true;

    /// <summary>The default for <see cref="ConnectionSettings.SharedFolder"/> on a new connection.</summary>
    public bool NewSharedFolder { get => field; set => Set(ref field, value); }

    /// <summary>Whether remote desktops are drawn at the display's full pixel resolution.</summary>
    public bool FullResolution { get => field; set => Set(ref field, value); } = true;

    /// <summary>Whether a remote desktop's sound plays on this computer.</summary>
    public bool PlaySound { get => field; set => Set(ref field, value); } = true;

    /// <summary>Where pressed keys are caught.</summary>
    public int KeyboardHook { get => field; set => Set(ref field, value is >= 0 and <= 2 ? value : 2); } = 2;

    /// <summary>The point size shared by the terminal and the output window.</summary>
    public double TerminalTextSize
    {
        get;
        // Rounded before clamping, so 12.4 becomes 12 and 30 becomes 24; only whole sizes from 9
        // to 24 are kept.
        set => Set(ref field, System.Math.Clamp(System.Math.Round(value), 9, 24));
    } = 12;

    /// <summary>A folder shared with every computer: <c>null</c> is this machine's own file.</summary>
    public string? SharedFolder { get => field; set => Set(ref field, value); }

    /// <summary>The folder the connections live in: the shared one, but only while it is really there.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SharedFolderOrDefault => string.IsNullOrWhiteSpace(SharedFolder) || !Directory.Exists(SharedFolder) ? null : SharedFolder;

    /// <summary>Whether settings are copied to the common folder.</summary>
    public bool SettingsSyncEnabled { get => field; set => Set(ref field, value); }

    /// <summary>The folder holding the common copy.</summary>
    public string? SettingsSyncFolder { get => field; set => Set(ref field, value); }

    /// <summary>What this installation calls itself in the common copy.</summary>
    public string? SettingsSyncId { get => field; set => Set(ref field, value); }

    /// <summary>The file's date at the last reading, so an unchanged file is never read twice.</summary>
    public System.DateTimeOffset? SettingsSyncLastModified { get => field; set => Set(ref field, value); }

    /// <summary>When the copy last agreed with the file.</summary>
    public System.DateTimeOffset? SettingsSyncLastSynced { get => field; set => Set(ref field, value); }

    /// <summary>Whether the program looks for a newer release.</summary>
    public bool CheckForUpdates { get => field; set => Set(ref field, value); } = true;

    /// <summary>The newer release found by the last check, if any.</summary>
    public StoredUpdate? AvailableUpdate { get => field; set => Set(ref field, value); }

    /// <summary>The release the user has already been told about.</summary>
    public string? AnnouncedUpdate { get => field; set => Set(ref field, value); }

    /// <summary>The alert shown for a critical update.</summary>
    public UpdateAlert? CriticalUpdateAlert { get => field; set => Set(ref field, value); }

    /// <summary>When updates were last checked for.</summary>
    public System.DateTimeOffset? LastUpdateCheck { get => field; set => Set(ref field, value); }

    /// <summary>Whether a new installation may be counted.</summary>
    public bool CountInstallation { get => field; set => Set(ref field, value); } = true;

    /// <summary>The anonymous number by which this installation identifies itself.</summary>
    public string InstallId { get => field; set => Set(ref field, value); }

    /// <summary>The installation count the server has reported, reused until the next report.</summary>
    public string LastInstallCount { get => field; set => Set(ref field, value); }

    /// <summary>Whether the review has been sent once; it is never sent twice.</summary>
    public bool ReviewSent { get => field; set => Set(ref field, value); }

    /// <summary>What was written and who is thanking, kept between openings of the window.</summary>
    public ReviewDraft? ReviewDraft { get => field; set => Set(ref field, value); }

    /// <summary>Raised when a value changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>A new connection, taking every remembered default.</summary>
    public ConnectionSettings NewConnection(string folder) => new()
    {
        User = DefaultUser,
        Folder = folder,
        FullScreen = NewFullScreen,
        DynamicResolution = NewDynamicResolution,
        Clipboard = NewClipboard,
        SharedFolder = NewSharedFolder
    };

    /// <summary>
    /// Shared by every load and save so the file is read and written in the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(AppInfo.SettingsFolder, "settings.json");

    /// <summary>Loaded once; every page of the window reads and writes the same instance.</summary>
    public static Preferences Shared => s_shared ?? (s_shared = Load());
    /// <summary>
    /// Created lazily on first use of Shared; Reload replaces it, and anyone holding the old
    /// instance keeps listening to that one.
    /// </summary>
    private static Preferences? s_shared;

    /// <summary>Reads the file again.</summary>
    internal static void Reload() => s_shared = Load();

    // Loading assigns the properties below, and each of those writes the file back. A failed read
    // would then be followed by a write of the same invented defaults, and every later process
    // would take its place. Writing is refused for the few assignments the load makes itself.
    private static bool s_loading;

    /// <summary>
    /// A missing file and a failed read both yield a fresh instance of defaults; the file itself is
    /// never written here.
    /// </summary>
    private static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Deserialization calls the setters, and each setter would otherwise save a
                // half-built object over the file being read.
                s_loading = true; // set-first: the load's own assignments must not write the file back
                // A file holding the JSON literal null deserializes to null, so defaults are used
                // then too.
                try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json) ?? new Preferences(); }
                finally { s_loading = false; }
            }
        }
        catch
        {
            // Broken settings must not strand the user, and must never destroy the file.
            try { File.Copy(FilePath, Path.Combine(AppInfo.SettingsFolder, "settings.damaged.json"), overwrite: true); } catch { }
        }
        // Reached when the file is absent or unreadable; the fresh instance only writes once a
        // value is actually changed.
        return new Preferences();
    }

    /// <summary>
    /// Every setter calls this, so each change rewrites the whole file.
    /// </summary>
    private void Save()
    {
        if (s_loading) return;
        try
        {
            Directory.CreateDirectory(AppInfo.SettingsFolder);
            // Written to a side file first and then moved over the real one, so an interrupted
            // write leaves the old file whole instead of a truncated one.
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, Json));
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch { } // a read-only folder loses the preference, never a connection
    }

    /// <summary>
    /// Two nulls count as equal, but null and an empty list do not, so that change is saved.
    /// </summary>
    private static bool SequenceEqual<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b)
        => a is not null && b is not null ? a.SequenceEqual(b) : ReferenceEquals(a, b);

    private void Set<T>(ref T field, T value, System.Func<T, T, bool> equal, [CallerMemberName] string name = null!)
    {
        // Equal values return early, so assigning the same value neither rewrites the file nor
        // raises PropertyChanged.
        if (equal(field, value)) return;
        field = value;
        // Saved before notifying, so a handler that reads the file sees the new value.
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null!)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
