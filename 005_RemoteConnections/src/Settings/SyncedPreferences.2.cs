using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteConnections.Core;
using RemoteConnections.Foundation;

namespace RemoteConnections.Settings;

/// <summary>As poucas preferências que viajam entre computadores. Tudo o mais é próprio deste computador.</summary>
internal sealed class SyncedPreferences(Preferences preferences) : ISyncedSettings
{
    /// <summary>
    /// Longest default user name accepted on import, in characters, counted before trimming.
    /// </summary>
    public const int MaxUser = 200;

    /// <summary>Nomes das propriedades que o sync conhece.</summary>
    public static readonly IReadOnlySet<string> Properties = new HashSet<string>
    {
        "Appearance", "DefaultUser", "NewFullScreen", "NewDynamicResolution", "NewClipboard", "NewSharedFolder",
        "PlaySound", "KeyboardHook", "FullResolution", "TerminalTextSize", "CheckForUpdates",
    };

    /// <summary>
    /// The index into this array is the KeyboardHook value: 0, 1 or 2 map to these names in order.
    /// </summary>
    private static readonly string[] WindowsKeys = ["this_pc", "server", "full_screen"];

    /// <summary>
    /// Shared keys travel to every computer; System holds values kept apart from them. KeyboardHook
    /// is clamped to 0..2, so an out-of-range 5 exports as "full_screen".
    /// </summary>
    public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export() => (
        new Dictionary<string, JsonNode?>
        {
            ["appearance"] = preferences.Appearance,
            ["connections.new.user"] = preferences.DefaultUser,
            ["connections.new.full_screen"] = preferences.NewFullScreen,
            ["connections.new.fit_resolution"] = preferences.NewDynamicResolution,
            ["connections.new.clipboard"] = preferences.NewClipboard,
            ["connections.new.shared_folder"] = preferences.NewSharedFolder,
            ["sessions.sound"] = preferences.PlaySound,
            ["sessions.retina"] = preferences.FullResolution,
            ["terminal.text_size"] = preferences.TerminalTextSize,
            ["updates.check_automatically"] = preferences.CheckForUpdates,
        },
        new Dictionary<string, JsonNode?> { ["sessions.windows_keys"] = WindowsKeys[Math.Clamp(preferences.KeyboardHook, 0, 2)] });

    /// <summary>
    /// Each key is applied only when present with the right JSON kind and range; anything missing
    /// or malformed leaves the current preference untouched.
    /// </summary>
    public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
    {
        // Only the three known appearance names are taken; any other string is ignored.
        if (Text(shared, "appearance") is "system" or "light" or "dark") preferences.Appearance = Text(shared, "appearance")!;

        string? user = Text(shared, "connections.new.user");
        // Control characters or an overlong name reject the value outright rather than being
        // stripped or cut.
        if (user is not null && user.Length <= MaxUser && !user.Any(char.IsControl)) preferences.DefaultUser = user.Trim();

        if (Bool(shared, "connections.new.full_screen") is { } full) preferences.NewFullScreen = full;
        if (Bool(shared, "connections.new.fit_resolution") is { } fit) preferences.NewDynamicResolution = fit;
        if (Bool(shared, "connections.new.clipboard") is { } paste) preferences.NewClipboard = paste;
        if (Bool(shared, "connections.new.shared_folder") is { } share) preferences.NewSharedFolder = share;
        if (Bool(shared, "sessions.sound") is { } sound) preferences.PlaySound = sound;
        if (Bool(shared, "sessions.retina") is { } retina) preferences.FullResolution = retina;
        // Text size must be a JSON number between 9 and 24 inclusive; a string such as "12" is
        // ignored.
        if (shared.TryGetValue("terminal.text_size", out JsonElement size) && size.ValueKind == JsonValueKind.Number
            && size.TryGetDouble(out double number) && number is >= 9 and <= 24)
            preferences.TerminalTextSize = number;
        if (Bool(shared, "updates.check_automatically") is { } check) preferences.CheckForUpdates = check;

        // An unknown or missing name gives -1 and keeps the current hook setting.
        int index = Array.IndexOf(WindowsKeys, Text(system, "sessions.windows_keys"));
        if (index >= 0) preferences.KeyboardHook = index;
    }

    /// <summary>
    /// Only literal true or false count; strings and numbers give null.
    /// </summary>
    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;

    private static string? Text(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>Liga as preferências ao motor de sincronização.</summary>
internal sealed class SyncState(Preferences preferences) : ISettingsSyncState
{
    /// <summary>
    /// Every member reads and writes straight through to Preferences, so the engine's state
    /// persists with them.
    /// </summary>
    public bool Enabled { get => preferences.SettingsSyncEnabled; set => preferences.SettingsSyncEnabled = value; }
    public string? Folder { get => preferences.SettingsSyncFolder; set => preferences.SettingsSyncFolder = value; }
    public string? SyncId { get => preferences.SettingsSyncId; set => preferences.SettingsSyncId = value; }
    public DateTimeOffset? LastModified { get => preferences.SettingsSyncLastModified; set => preferences.SettingsSyncLastModified = value; }
    public DateTimeOffset? LastSynced { get => preferences.SettingsSyncLastSynced; set => preferences.SettingsSyncLastSynced = value; }
}
