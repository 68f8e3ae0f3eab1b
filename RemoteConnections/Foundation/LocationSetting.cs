/*
 * Pairs a Name with a Path in an immutable record.
 */
namespace RemoteConnections.Foundation;

public sealed record LocationSetting(string Name, string Path);
