namespace RemoteConnections.Foundation;

// A newer version found by an update check, and its date.
public sealed record UpdateAlert(string Version, DateTimeOffset Date);
