/*
 * Describes one connection found in an import source. Its settings are fixed when it is created,
 * while the password, duplicate state and jump-host links are filled in later inside the assembly,
 * and the user toggles Selected.
 */
namespace RemoteConnections.Core.Import;

public sealed class ImportEntry
{
    public required string Name { get; init; }
    public string Folder { get; init; } = "";
    public ConnectionType? Type { get; init; }
    public string SourceType { get; init; } = "";
    public string Host { get; init; } = "";
    public string User { get; init; } = "";
    public int Port { get; init; }
    public string IdentityFile { get; init; } = "";
    public string RemotePath { get; init; } = "";
    public ImportFormat Format { get; init; }
    public bool Passive { get; init; } = true;
    public IReadOnlyList<string> ProxyJump { get; init; } = [];
    public byte[]? RdpBytes { get; init; }
    public string? Password { get; internal set; }
    public bool PasswordEncrypted { get; internal set; }
    public ImportDuplicate Duplicate { get; internal set; }
    public bool Selected { get; set; }
    /// <summary>
    /// Only entries whose type maps to a connection type can be written.
    /// </summary>
    public bool IsSupported => Type is not null;

    internal ConnectionSettings KeySettings => new() { Type = Type ?? default, Host = Host, User = User };

    /// <summary>
    /// KeySettings substitutes the default type when Type is null, so this null check keeps
    /// unsupported entries from getting a password key; they get an empty string instead.
    /// </summary>
    public string PasswordKey => Type != null && KeySettings.HasPasswordKey ? KeySettings.PasswordKey.Trim() : "";
    public ImportEntry? JumpHost { get; internal set; }
    public ExistingConnection? JumpExisting { get; internal set; }
    /// <summary>
    /// An imported jump host takes precedence over an existing connection when both are set.
    /// </summary>
    public string? JumpHostName => JumpHost?.Name ?? JumpExisting?.Name;
    public string? MissingHop { get; internal set; }
    public bool JumpMissing => MissingHop != null;
    public bool DirectOnly { get; init; }
    public string ProxyJumpText => string.Join(",", ProxyJump);
}
