namespace RemoteConnections.Core.Terminal;

/// <summary>What a remembered host key amounts to, for the key it was shown.</summary>
public enum HostKeyVerdict
{
    /// <summary>It is remembered, as shown.</summary>
    Known,
    /// <summary>Nothing is remembered for this host.</summary>
    New,
    /// <summary>The host answered with a key other than the remembered one.</summary>
    Changed,
    /// <summary>The remembered key has been revoked.</summary>
    Revoked,
}
