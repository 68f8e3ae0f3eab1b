using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteConnections.Core;
using RemoteConnections.Foundation;

namespace RemoteConnections.Settings;

/// <summary>
/// The preferences that go into the settings folder, and back out of it: which things
/// there are, and where in the file.
/// </summary>
internal sealed class SyncedPreferences : ISyncedSettings
{
    /// <summary>The longest default user name taken from the file.</summary>
    public const int MaxUser = 200;

    // The names of the preferences that are synced.
    public static readonly IReadOnlySet<string> Properties = new HashSet<string>
    {
        "Appearance", "DefaultUser", "NewFullScreen", "NewDynamicResolution", "NewClipboard",
        "NewSharedFolder", "PlaySound", "KeyboardHook", "FullResolution", "TerminalTextSize",
        "CheckForUpdates",
    };

    private readonly Preferences _preferences;

    public SyncedPreferences(Preferences preferences) => _preferences = preferences;

    /// <summary>
    /// What goes into the settings folder: the values shared by every device, and the
    /// ones shared only by devices of this system.
    /// </summary>
    public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> SharedSystem) Export()
    {
        // Each name in Properties needs an entry here or in sharedSystem and a matching read in
        // Import. If one is left out, that setting is marked changed but never travels.
        var shared = new Dictionary<string, JsonNode?>
        {
            ["appearance"] = _preferences.Appearance,
            ["connections.new.user"] = _preferences.DefaultUser,
            ["connections.new.full_screen"] = _preferences.NewFullScreen,
            ["connections.new.fit_resolution"] = _preferences.NewDynamicResolution,
            ["connections.new.clipboard"] = _preferences.NewClipboard,
            ["connections.new.shared_folder"] = _preferences.NewSharedFolder,
            ["sessions.sound"] = _preferences.PlaySound,
            ["sessions.retina"] = _preferences.FullResolution,
            ["terminal.text_size"] = _preferences.TerminalTextSize,
            ["updates.check_automatically"] = _preferences.CheckForUpdates,
        };
        var sharedSystem = new Dictionary<string, JsonNode?>
        {
            ["sessions.windows_keys"] =
                WindowsKeys[Math.Clamp(_preferences.KeyboardHook, 0, WindowsKeys.Length - 1)],
        };
        return (shared, sharedSystem);
    }

    // The words stored for the keyboard hook setting, in the order of its values.
    private static readonly string[] WindowsKeys = { "this_pc", "server", "full_screen" };

    /// <summary>
    /// What the settings folder holds, each value taken only when it has the expected kind
    /// and range.
    /// </summary>
    public void Import(IReadOnlyDictionary<string, JsonElement> shared,
        IReadOnlyDictionary<string, JsonElement> system)
    {
        // Any other text, or a non-string value, keeps the current appearance.
        if (Text(shared, "appearance") is { } appearance and ("system" or "light" or "dark"))
            _preferences.Appearance = appearance;
        // The 200-character limit is checked before trimming, so surrounding spaces count toward
        // it. A name holding any control character is dropped whole.
        if (Text(shared, "connections.new.user") is { } user and { Length: <= MaxUser }
            && !user.Any(char.IsControl))
            _preferences.DefaultUser = user.Trim();
        if (Bool(shared, "connections.new.full_screen") is { } fullScreen)
            _preferences.NewFullScreen = fullScreen;
        if (Bool(shared, "connections.new.fit_resolution") is { } dynamicResolution)
            _preferences.NewDynamicResolution = dynamicResolution;
        if (Bool(shared, "connections.new.clipboard") is { } clipboard)
            _preferences.NewClipboard = clipboard;
        if (Bool(shared, "connections.new.shared_folder") is { } sharedFolder)
            _preferences.NewSharedFolder = sharedFolder;
        if (Bool(shared, "sessions.sound") is { } sound)
            _preferences.PlaySound = sound;
        if (Bool(shared, "sessions.retina") is { } retina)
            _preferences.FullResolution = retina;
        // A size outside 9 to 24 points, or one sent as text, keeps the current size. Both ends
        // are allowed.
        if (shared.TryGetValue("terminal.text_size", out var size)
            && size.ValueKind == JsonValueKind.Number && size.TryGetDouble(out var points) && points is >= 9 and <= 24)
            _preferences.TerminalTextSize = points;
        if (Bool(shared, "updates.check_automatically") is { } updates)
            _preferences.CheckForUpdates = updates;
        // Text gives null for a missing or non-string value, and IndexOf then returns -1, so the
        // hook stays as it is.
        int key = Array.IndexOf(WindowsKeys, Text(system, "sessions.windows_keys"));
        if (key >= 0)
            _preferences.KeyboardHook = key;
    }

    /// <summary>
    /// Only JSON true and false count. The string "true" or the number 1 gives null, and the
    /// setting is left alone.
    /// </summary>
    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> values, string key)
        => values.TryGetValue(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;
    private static string? Text(IReadOnlyDictionary<string, JsonElement> values, string key)
        => values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
