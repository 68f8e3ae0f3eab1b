namespace RemoteConnections.Vnc;

/// <summary>
/// Why a VNC session ended.
/// </summary>
public enum VncEndReason
{
    /// <summary>
    /// Unreachable means no connection was made; Lost means one dropped midway.
    /// </summary>
    Unreachable,

    SignIn,
    UserRequired,
    Unsupported,

    Lost,

    Stopped,
}
