namespace RemoteConnections.Vnc;

/// <summary>How a session ended, with what the server or the socket said about it.</summary>
public sealed record VncEnd(VncEndReason Reason, string? Detail = null);
