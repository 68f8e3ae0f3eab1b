namespace RemoteConnections.Core.Import;

/// <summary>
/// Normalised (protocol, host, port, user) key used to decide whether an item being imported is
/// the same connection as one that already exists. Host and user are lower-cased, an embedded
/// <c>:port</c> is split out, and the port falls back to the protocol's default when unknown.
/// </summary>
public readonly record struct ConnectionIdentity(ConnectionType Type, string Host, int Port, string User)
{
    public static ConnectionIdentity Of(ConnectionType type, string host, int port, string user)
    {
        // RDP is pinned to 3389 here rather than taken from the shared default table, so
        // identities for RDP connections always compare on that port.
        int typeDefault = type == ConnectionType.Rdp ? ImportSet.RdpPort : ConnectionTypes.DefaultPort(type);
        var (h, pOverride) = HostPort.Split(host);
        // A port embedded in the host string wins over the port argument; zero means none was
        // found.
        if (pOverride > 0) port = pOverride;
        if (port == 0) port = typeDefault;
        // Only the user is trimmed before lower-casing; the host is used as split.
        return new ConnectionIdentity(type, h.ToLowerInvariant(), port, user.Trim().ToLowerInvariant());
    }
}

public sealed record ExistingConnection(ConnectionIdentity Identity, string Name, string Host, string User, int Port, string PathInLocation);
