/*
 * Decides whether a connection goes direct or over the resolved route named by its jump host
 * setting.
 */
using RemoteConnections.Core;

namespace RemoteConnections.Sessions;

/// <summary>The route a connection's jump host settings point over.</summary>
internal static class JumpRoutes
{
    /// <summary>
    /// A setting of only whitespace counts as empty and gives JumpRoute.Direct.
    /// </summary>
    public static JumpRoute For(Connection connection, ConnectionSettings settings)
        => JumpHosts.CanUseJumpHost(connection.Type) && settings.JumpHost.Trim().Length > 0
            ? JumpHosts.Resolve(JumpHosts.LocationRoot(connection.Path, connection.Folder), connection.Path, settings.JumpHost)
            : JumpRoute.Direct;
}
