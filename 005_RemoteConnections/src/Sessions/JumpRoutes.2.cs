using RemoteConnections.Core;

namespace RemoteConnections.Sessions;

/// <summary>
/// Constrói o trajeto a partir das definições da ligação, para cada superfície que
/// liga a uma ligação guardada (ver JumpHosts).
/// </summary>
internal static class JumpRoutes
{
    /// <summary>O trajeto de uma ligação; Direct quando não há salto a usar ou o tipo não o admite.</summary>
    public static RemoteConnections.Core.JumpRoute For(RemoteConnections.Core.Connection connection, ConnectionSettings settings)
    {
        // A blank or whitespace-only jump host name, or a type that cannot use one, means a direct
        // route.
        if (!RemoteConnections.Core.JumpHosts.CanUseJumpHost(connection.Type) || settings.JumpHost.Trim().Length <= 0)
            return JumpRoute.Direct;

        // The jump host name is resolved from the root of the connection's location.
        return RemoteConnections.Core.JumpHosts.Resolve(RemoteConnections.Core.JumpHosts.LocationRoot(connection.Path, connection.Folder),
            connection.Path, settings.JumpHost);
    }
}
