/*
 * Settings contracts for review drafts and daily install counts, plus the fields a review form
 * distinguishes.
 */
namespace RemoteConnections.Direct;

public interface IReviewSettings
{
    string? Install { get; set; }

    bool ReviewSent { get; set; }
    ReviewDraft Draft { get; set; }
}

public interface IInstallCountSettings
{
    /// <summary>
    /// Enabled is read-only here, unlike the other settings, which callers write back.
    /// </summary>
    bool   Enabled                                  { get; }
    string? Install                                 { get; set; }
    string? LastSentDay                             { get; set; }
}

public enum ReviewField
{
    Rating,
    Name,
    Text,
    Other,
}
