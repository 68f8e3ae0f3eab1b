namespace RemoteConnections.Direct;

/// <summary>
/// When a found update is shown to the user. Any update is shown once per version. A critical
/// one is shown again at each launch, and once a day while the app stays open.
/// </summary>
public static class UpdateAnnouncement
{
    public static readonly TimeSpan CriticalRepeat = TimeSpan.FromDays(1);

    /// <param name="announced">The version last announced, if any.</param>
    /// <param name="alert">The critical version last alerted, and when.</param>
    public static bool ShouldAnnounce
    (
        string version,
        bool critical,
        string? announced,
        (string Version, DateTimeOffset Date)? alert,
        bool firstCheckSinceLaunch,
        DateTimeOffset now
    )
    {
        if (!critical)
            return announced != version;
        return firstCheckSinceLaunch
            || alert is not { } last
            || last.Version != version
            || now - last.Date >= CriticalRepeat;
    }
}
