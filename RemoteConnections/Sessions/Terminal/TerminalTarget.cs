using System.Collections.Generic;
using RemoteConnections.Core;
using RemoteConnections.Files;

namespace RemoteConnections.Sessions.Terminal;

/// <summary>
/// What a terminal session connects with.
/// </summary>
sealed record TerminalTarget(
    ConnectionType Type,
    string Host, int Port, string User,
    string? IdentityFile, bool Legacy,
    // True: sign in with the connection's saved password.
    bool UseSavedPassword,
    // The password asked for, if any.
    string? Password = null)
{
    /// <summary>The jump hosts to pass, in the order to reach them. Empty: straight to the
    /// server.</summary>
    public IReadOnlyList<JumpHop> Hops { get; init; } = NoHops;

    /// <summary>How a password is asked for at a jump host.</summary>
    public IJumpPrompts? Jumps { get; init; }

    /// <summary>Local forwards to open once the connection is up; empty is none.</summary>
    public PortForwardList Forwards { get; init; } = PortForwardList.Empty;

    /// <summary>For naming the connection in sentences shown over the connection; may be empty.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// One shared empty array, so an unset Hops allocates nothing and is never null.
    /// </summary>
    private static readonly JumpHop[] NoHops = [];
}
