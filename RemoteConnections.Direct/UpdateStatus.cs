/*
 * The four outcomes an update check can report.
 */
namespace RemoteConnections.Direct;

public enum UpdateStatus
{
    UpToDate,
    Available,
    Offline,
    Failed,
}
