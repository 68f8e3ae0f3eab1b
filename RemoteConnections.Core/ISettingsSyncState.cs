namespace RemoteConnections.Core;

/// <summary>Whether this machine's settings follow a shared folder, and which.</summary>
public interface ISettingsSyncState
{
    /// <summary>Whether settings sync is turned on.</summary>
    bool Enabled { get; set; }
    /// <summary>The shared folder this machine syncs with.</summary>
    string Folder { get; set; }
    /// <summary>The id of the synced settings; null until one is seen.</summary>
    string? SyncId { get; set; }
    /// <summary>When this machine last wrote the settings, null until it has.</summary>
    System.DateTimeOffset? LastModified { get; set; }
    /// <summary>When this machine last took over the settings, null until it has.</summary>
    System.DateTimeOffset? LastSynced { get; set; }
}
