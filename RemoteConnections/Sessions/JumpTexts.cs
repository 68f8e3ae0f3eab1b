/*
 * Turns a jump route that cannot be used, or a chain that failed while connecting, into the
 * localized text shown to the user. Failure texts name the hop they stopped at and are wrapped in
 * the shared Jump_Failed format.
 */
using System.Globalization;
using RemoteConnections.Core;
using RemoteConnections.Files;
using RemoteConnections.Resources;

namespace RemoteConnections.Sessions;

/// <summary>The texts for a jump host route that does not open.</summary>
internal static class JumpTexts
{
    /// <summary>
    /// Only NotFound and NoServer name the route; any other problem, including none, gives an empty
    /// string.
    /// </summary>
    public static string Problem(JumpRoute route) => route.Problem switch
    {
        JumpProblem.NotFound => string.Format(CultureInfo.CurrentCulture, Strings.Jump_NotFound, route.Name),
        JumpProblem.Circle => Strings.Jump_Circle,
        JumpProblem.NoServer => string.Format(CultureInfo.CurrentCulture, Strings.Jump_NoServer, route.Name),
        _ => "",
    };

    /// <summary>A link failure, with the hop it failed at.</summary>
    public static string Failed(JumpChainException error)
    {
        JumpHop hop = error.Hop;
        // A changed host key is reported as revoked when it is marked so, else with its type and
        // fingerprint; a changed key with no HostKey falls through to the raw Detail.
        string reason = error.Failure switch
        {
            JumpFailure.HostKeyChanged when error.HostKey is { Revoked: true } revoked
                => string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyRevoked, hop.Host, revoked.File, revoked.Line),
            JumpFailure.HostKeyChanged when error.HostKey is { } key
                => string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyChanged, hop.Host, key.KeyType, key.Fingerprint, key.File, key.Line),
            JumpFailure.Unreachable => string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach, hop.Host, hop.Port,
                error.Detail.Length > 0 ? error.Detail : Strings.Terminal_TimedOut),
            JumpFailure.Refused => error.Detail.Length > 0 ? Strings.Session_Refused + " " + error.Detail : Strings.Session_Refused,
            JumpFailure.Cancelled => Strings.Terminal_Cancelled,
            _ => error.Detail,
        };
        // The hop's shown name leads the reason, as in "name: reason".
        return string.Format(CultureInfo.CurrentCulture, Strings.Jump_Failed, hop.Shown + ": " + reason);
    }

    public static string Failed(string detail)
        => string.Format(CultureInfo.CurrentCulture, Strings.Jump_Failed, detail);
}
