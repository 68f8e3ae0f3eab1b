/*
 * Maps a disconnection's codes to an RdpEnd by testing rules in a fixed order, with a set of
 * reason codes standing for refusals; RdpDisconnect.End calls it.
 */
using System.Collections.Generic;

namespace RemoteConnections.Sessions;

public static class RdpReasons
{
    /// <summary>
    /// The disconnect reasons that mean the server refused the connection.
    /// </summary>
    private static readonly HashSet<int> Refusals = new()
    {
        2055, 3335, 3847, 4615, 6151, 8711, 9223,
        7175, 6919,
        9735,
    };

    /// <summary>
    /// A disconnection's meaning. An ending the person asked for is <see cref="RdpEnd.Closed"/>
    /// regardless of the reason; otherwise the reasons are looked up: a sign-out is
    /// <see cref="RdpEnd.SignedOut"/>, the refusals land on <see cref="RdpEnd.Refused"/>;
    /// what remains is failed if nobody had logged in and lost if someone had.
    /// </summary>
    public static RdpEnd Classify(RdpDisconnect d)
    {
        // Order settles overlaps: a requested end with ExtendedReason 2 gives Closed, not
        // SignedOut, and Reason 3335 with WasLoggedIn true gives Refused, not Lost; ExtendedReason
        // 11 also gives Closed.
        if (d.Requested || d.Reason == 1)
            return RdpEnd.Closed;
        else if (d.ExtendedReason is 2 or 12)
            return RdpEnd.SignedOut;
        else if (d.ExtendedReason == 11)
            return RdpEnd.Closed;
        else if (Refusals.Contains(d.Reason) || d.ExtendedReason is 10 or 0x300)
            return RdpEnd.Refused;
        else if (!d.WasLoggedIn)
            return RdpEnd.Failed;
        else
            return RdpEnd.Lost;
    }
}
