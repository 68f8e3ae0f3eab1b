namespace RemoteConnections.Foundation;

// An update offered for download, as it is stored.
public sealed record StoredUpdate(string Version, string Download, string Notes,
    string? File = null, long Length = 0, string? Sha256 = null, string? Signature = null, bool Critical = false);
