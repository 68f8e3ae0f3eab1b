using System;

namespace RemoteConnections.Core;

/// <summary>
/// Extension helpers on <see cref="ConnectionType"/>: file extension,
/// terminal vs file-transfer classification and the JSON sidecar convention.
/// </summary>
public static class ConnectionTypes
{
    /// <summary>File extension (with leading dot) used for this connection type.</summary>
    public static string Extension(this ConnectionType type)
        => type switch
        {
            ConnectionType.Ssh    => ".sshconn",
            ConnectionType.Telnet => ".telnetconn",
            ConnectionType.Vnc    => ".vncconn",
            ConnectionType.Sftp   => ".sftpconn",
            ConnectionType.Scp    => ".scpconn",
            ConnectionType.Ftp    => ".ftpconn",
            _                     => ".rdp",
        };

    /// <summary>Resolves a connection type from a file extension (case-insensitive).</summary>
    public static ConnectionType? FromExtension(string extension)
        => extension.ToLowerInvariant() switch
        {
            ".rdp"      => ConnectionType.Rdp,
            ".sshconn"  => ConnectionType.Ssh,
            ".telnetconn" => ConnectionType.Telnet,
            ".vncconn"  => ConnectionType.Vnc,
            ".sftpconn" => ConnectionType.Sftp,
            ".scpconn"  => ConnectionType.Scp,
            ".ftpconn"  => ConnectionType.Ftp,
            _           => null,
        };

    /// <summary>True for connections opened with a terminal emulator.</summary>
    public static bool IsTerminal(this ConnectionType type)
        => type is ConnectionType.Ssh or ConnectionType.Telnet;

    /// <summary>True for connections opened with a file-transfer helper.</summary>
    public static bool IsFileTransfer(this ConnectionType type)
        => type is ConnectionType.Sftp or ConnectionType.Scp or ConnectionType.Ftp;

    /// <summary>
    /// True when the connection type uses a JSON file instead of flat <c>.rdp</c> content.
    /// <c>.rdp</c> is always flat; all other supported types are JSON.
    /// </summary>
    public static bool UsesJsonFile(this ConnectionType type)
        => type != ConnectionType.Rdp;

    /// <summary>Default port used when a connection does not specify one.</summary>
    public static int DefaultPort(this ConnectionType type)
        => type switch
        {
            ConnectionType.Telnet => 23,
            ConnectionType.Vnc    => 5900,
            ConnectionType.Ftp    => 21,
            _                     => 22,
        };
}

/// <summary>
/// A single saved connection as discovered on disk. Supports multiple
/// remote-desktop types (RDP, SSH, Telnet, VNC) and file-transfer types
/// (SFTP, SCP, FTP).
/// </summary>
public sealed record Connection(
    string Path,
    string Folder,
    string Name,
    string Host,
    string User,
    ConnectionType Type = ConnectionType.Rdp)
{
    /// <summary>
    /// Server platform guessed from the connection name, host and type.
    /// </summary>
    public ServerKind Kind => ServerKinds.Guess(Name, Host, Type);
}
