/*
 * Bundles a disconnection's codes and flags; End works out the outcome through RdpReasons.Classify
 * on every read.
 */
namespace RemoteConnections.Sessions;

/// <summary>
/// One disconnection's account: the reason numbers and what they mean.
/// </summary>
public sealed record RdpDisconnect(int Reason, int ExtendedReason, string Description,
    bool WasLoggedIn, bool Requested)
{
    public RdpEnd End => RdpReasons.Classify(this);
}
