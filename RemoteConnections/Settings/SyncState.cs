/*
 * Adapts the given Preferences to the settings-sync state interface: each property reads and
 * writes one Preferences setting directly and holds no value of its own, so a write here is seen
 * by any other reader of that Preferences instance.
 */
using System;
using RemoteConnections.Core;
using RemoteConnections.Foundation;

namespace RemoteConnections.Settings;

/// <summary>
/// This device's settings-sync state, kept in <see cref="Preferences"/>.
/// </summary>
internal sealed class SyncState : ISettingsSyncState
{
    private readonly Preferences _preferences;

    public SyncState(Preferences preferences) => _preferences = preferences;

    /// <summary>
    /// Enabled and Folder are the same Preferences properties that the sync section's switch and
    /// folder row read.
    /// </summary>
    public bool Enabled { get => _preferences.SettingsSyncEnabled; set => _preferences.SettingsSyncEnabled = value; }
    public string? Folder { get => _preferences.SettingsSyncFolder; set => _preferences.SettingsSyncFolder = value; }
    public string? SyncId { get => _preferences.SettingsSyncId; set => _preferences.SettingsSyncId = value; }
    public DateTimeOffset? LastModified { get => _preferences.SettingsSyncLastModified;
        set => _preferences.SettingsSyncLastModified = value; }
    public DateTimeOffset? LastSynced { get => _preferences.SettingsSyncLastSynced;
        set => _preferences.SettingsSyncLastSynced = value; }
}
