using System.Globalization;
using System.IO;
using RemoteConnections.Core;

namespace RemoteConnections.Files;

/// <summary>
/// One file transfer connection: where it connects, who it connects as, and which folder it opens.
/// The packaged file is parsed as an <see cref="SshFile"/>. When the file names no port, the
/// protocol's default port is used.
/// </summary>
public sealed record FileServer
{
    /// <summary>Which protocol to speak. <see cref="From(ConnectionSettings)"/> and <see cref="Read(string)"/> reject protocols that are not file transfer.</summary>
    public ConnectionType Protocol { get; init; } = ConnectionType.Sftp;

    public string Host { get; init; } = "";

    public int Port { get; init; } = 22;

    public string User { get; init; } = "";

    /// <summary>The folder to open on connect; empty stops at the server's entry folder.</summary>
    public string Path { get; init; } = "";

    /// <summary>Empty means authenticate by password. Always empty for FTP.</summary>
    public string IdentityFile { get; init; } = "";

    /// <summary>Always false for FTP.</summary>
    public bool Legacy { get; init; }

    /// <summary>FTP only: explicit TLS (FTPS); always false for the other protocols.</summary>
    public bool Tls { get; init; }

    /// <summary>
    /// FTP and FTPS: whether to connect in passive mode, which is what works through a
    /// firewall; <see langword="false"/> switches to active. Always true for the other protocols.
    /// </summary>
    public bool Passive { get; init; } = true;

    /// <summary>The display name, or empty for none.</summary>
    public string Name { get; init; } = "";

    /// <summary>The hops to connect through first, in order; empty to connect directly.</summary>
    public IReadOnlyList<JumpHop> Hops { get; init; } = [];

    /// <summary>The key this server's password is stored under, made from the user and host.</summary>
    public string PasswordKey => SshFile.PasswordKey(User, Host);

    public static FileServer From(ConnectionSettings settings)
    {
        if (!ConnectionTypes.IsFileTransfer(settings.Type))
        {
            throw new ArgumentException("Not a file transfer connection: " + settings.Type, nameof(settings));
        }
        // FTP forces IdentityFile empty and Legacy false, and only FTP may keep Tls and an
        // active connection. The other protocols keep Tls false whatever the settings say.
        bool ftp = settings.Type == ConnectionType.Ftp;
        return new()
        {
            Protocol = settings.Type,
            Host = settings.Host.Trim(),
            Port = settings.Port,
            User = settings.User.Trim(),
            Path = settings.RemotePath.Trim(),
            IdentityFile = ftp ? "" : settings.IdentityFile.Trim(),
            Legacy = !ftp && settings.Legacy,
            Tls = ftp && settings.Tls,
            Passive = !ftp || settings.Passive
            };
    }

    public static FileServer Read(string file)
    {
        ConnectionType? type = ConnectionTypes.FromExtension(System.IO.Path.GetExtension(file));
        // The protocol comes only from the file extension; an unknown extension and a known
        // non-file-transfer type are rejected alike.
        if (type is not ConnectionType protocol || !ConnectionTypes.IsFileTransfer(protocol))
        {
            throw new ArgumentException("Not a file transfer connection: " + System.IO.Path.GetFileName(file), nameof(file));
        }
        return Parse(File.ReadAllBytes(file), protocol);
    }

    public static FileServer Parse(byte[] data, ConnectionType protocol)
    {
        SshFile file = SshFile.Parse(data);
        bool ftp = protocol == ConnectionType.Ftp;
        return new()
        {
            Protocol = protocol,
            Host = file.Host.Trim(),
            Port = file.PortOr(ConnectionTypes.DefaultPort(protocol)),
            User = file.User.Trim(),
            Path = file.RemotePath.Trim(),
            IdentityFile = ftp ? "" : file.IdentityFile,
            Legacy = !ftp && file.Legacy,
            Tls = ftp && file.Tls,
            Passive = !ftp || file.Passive
            };
    }

    /// <summary>
    /// Resolves <see cref="IdentityFile"/> against <paramref name="home"/>.
    /// </summary>
    public string? KeyFileHere(string home) => SshFile.KeyFileHere(IdentityFile, home);

    /// <summary>
    /// Path follows the port with no separator, so a host "h", port 22 and path "/data" print as
    /// "h:22/data". The user and "@" appear only when a user is set.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Protocol} {(User.Length > 0 ? User + "@" : "")}{Host}:{Port}{Path}");
}
