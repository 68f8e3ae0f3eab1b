namespace RemoteConnections.Vnc;

/// <summary>Ends a session for a reason the connection gives; the session thread turns it into a <see cref="VncEnd"/>.</summary>
public sealed class VncFailure : Exception
{
    public VncFailure(VncEndReason reason) : this(reason, null) { }

    public VncFailure(VncEndReason reason, string? detail) : base(detail ?? reason.ToString())
    {
        Reason = reason;
        Detail = detail;
    }

    public VncEndReason Reason { get; }

    /// <summary>What the server or the socket said, when anything.</summary>
    public string? Detail { get; }
}
