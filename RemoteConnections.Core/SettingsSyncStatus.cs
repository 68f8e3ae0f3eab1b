namespace RemoteConnections.Core;

/// <summary>Where a settings-sync check has got to.</summary>
public enum SettingsSyncStatus
{
    /// <summary>Sync is turned off on this machine, nothing to check.</summary>
    Off,
    /// <summary>The settings are in sync with the folder.</summary>
    Synced,
    /// <summary>Sync is on but the folder does not exist.</summary>
    WaitingForFolder,
    /// <summary>The folder exists but cannot be read or written.</summary>
    CannotRead,
}
