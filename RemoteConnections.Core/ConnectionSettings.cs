using System.Linq;

namespace RemoteConnections.Core;

/// <summary>
/// What an entry's windows edit: its name, folder, host and the options its file carries.
/// </summary>
public sealed record ConnectionSettings
{
    /// <summary>Every option the edits carry — everything but the three that name the entry.</summary>
    static readonly System.Reflection.PropertyInfo[] Fields = typeof(ConnectionSettings)
        .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
        .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0
            && p.Name is not (nameof(Type) or nameof(Name) or nameof(Folder)))
        .ToArray();

    public ConnectionType Type { get; init; }
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public string User { get; init; } = "";
    public string Folder { get; init; } = "";
    public bool FullScreen { get; init; }
    public bool DynamicResolution { get; init; } = true;
    public bool AllMonitors { get; init; }
    public bool Clipboard { get; init; } = true;
    public bool SharedFolder { get; init; } = true;
    public string Gateway { get; init; } = "";

    public int Port { get; init; } = 22;

    public string IdentityFile { get; init; } = "";

    public bool Legacy { get; init; }

    /// <summary>The remote folder a file-transfer entry starts in.</summary>
    public string RemotePath { get; init; } = "";

    /// <summary>Whether an FTP connection uses TLS and whether it works passively.</summary>
    public bool Tls { get; init; }

    public bool Passive { get; init; } = true;

    public string JumpHost { get; init; } = "";

    public PortForwardList Forwards { get; init; } = PortForwardList.Empty;

    /// <summary>The key this entry's password is filed under.</summary>
    public string PasswordKey
        => Type != ConnectionType.Rdp
            ? SshFile.PasswordKey(User, Host)
            : User;

    /// <summary>Whether the parts this entry's password is filed under are given.</summary>
    public bool HasPasswordKey => Type switch
    {
        ConnectionType.Rdp => User.Trim().Length > 0,
        ConnectionType.Telnet or ConnectionType.Vnc
            => Host.Trim().Length > 0,
        _ => User.Trim().Length > 0 && Host.Trim().Length > 0,
    };

    /// <summary>Given back without the blanks an edited field leaves behind.</summary>
    public ConnectionSettings Cleaned() => this with
    {
        Host = Host.Trim(),
        User = User.Trim(),
        Gateway = Gateway.Trim(),
        IdentityFile = IdentityFile.Trim(),
        RemotePath = RemotePath.Trim(),
        JumpHost = JumpHost.Trim(),
    };

    /// <summary>
    /// What a saving folds in — <paramref name="edited"/>'s value where it differs from
    /// <paramref name="loaded"/>'s, <paramref name="onDisk"/>'s where neither has changed.
    /// </summary>
    public static ConnectionSettings Merge(
        ConnectionSettings loaded, ConnectionSettings edited, ConnectionSettings onDisk)
    {
        // Before and after are compared trimmed, so an edit that only adds or drops blanks counts
        // as no change and the disk value stands.
        var before = loaded.Cleaned();
        var after = edited.Cleaned();
        // A copy of the on-disk settings, so options nobody edited keep whatever was saved
        // meanwhile.
        var merged = onDisk with { };
        // Type, Name and Folder are not in Fields; they always come from onDisk.
        foreach (var option in Fields)
            if (!Equals(option.GetValue(before), option.GetValue(after)))
                option.SetValue(merged, option.GetValue(edited));
        return merged;
    }

    /// <summary>
    /// Whether the two carry a change beyond their name and folder.
    /// </summary>
    public static bool Differs(ConnectionSettings loaded, ConnectionSettings edited)
        => loaded.Cleaned() with { Name = "", Folder = "" }
            // Name and Folder are blanked on both sides so a rename or move alone gives false.
            != edited.Cleaned() with { Name = "", Folder = "" };

    /// <summary>
    /// What an RDP entry's file opens into the form.
    /// </summary>
    public static ConnectionSettings From(Connection connection, RdpFile file) => new()
    {
        Type = ConnectionType.Rdp,
        Name = connection.Name,
        Folder = connection.Folder,
        Host = file.String("full address"),
        User = file.String("username"),
        FullScreen = file.Int("screen mode id") == 2,

        // Absent counts as on.
        DynamicResolution = (file.Int("dynamic resolution") ?? 1) == 1,
        AllMonitors = file.Int("use multimon") is 1,
        Clipboard = (file.Int("redirectclipboard") ?? 1) == 1,
        SharedFolder = file.String("drivestoredirect").Length > 0,
        Gateway = file.String("gatewayhostname"),
        JumpHost = file.String(JumpHosts.RdpKey),
    };

    /// <summary>What an entry's file opens into the form of its own protocol.</summary>
    public static ConnectionSettings From(Connection connection, SshFile file) => new()
    {
        Type = connection.Type,
        Name = connection.Name,
        Folder = connection.Folder,
        Host = file.Host,
        User = file.User,
        Port = file.PortOr(ConnectionTypes.DefaultPort(connection.Type)),
        IdentityFile = file.IdentityFile,
        Legacy = file.Legacy,
        RemotePath = file.RemotePath,
        Tls = file.Tls,
        Passive = file.Passive,
        JumpHost = file.JumpHost,
        Forwards = connection.Type == ConnectionType.Ssh ? file.Forwards : PortForwardList.Empty,
    };

    /// <summary>
    /// Put back onto an RDP entry's file, everything but the name and folder; the options a
    /// connection needs are set when missing.
    /// </summary>
    public void ApplyTo(RdpFile file)
    {
        file.Set("full address", Host.Trim());
        file.Set("username", User.Trim());
        file.Set("screen mode id", FullScreen ? 2 : 1);
        file.Set("dynamic resolution", DynamicResolution ? 1 : 0);
        file.Set("use multimon", AllMonitors ? 1 : 0);
        file.Set("redirectclipboard", Clipboard ? 1 : 0);

        if (SharedFolder)
            file.Set("drivestoredirect", "*");
        else
            file.Remove("drivestoredirect");

        // Trimmed here too, so a value of only blanks counts as no gateway.
        var gateway = Gateway.Trim();
        if (gateway.Length == 0)
        {
            // The usage method is dropped with the host name; neither is left without the other.
            file.Remove("gatewayhostname");
            file.Remove("gatewayusagemethod");
        }
        else
        {
            // A gateway always goes with usage method 1, whatever the file held.
            file.Set("gatewayhostname", gateway);
            file.Set("gatewayusagemethod", 1);
        }

        var jump = JumpHost.Trim();
        if (jump.Length == 0)
            file.Remove(JumpHosts.RdpKey);
        else
            file.Set(JumpHosts.RdpKey, jump);

        // Only when missing; one already in the file is left as it is.
        if (file.String("authentication level").Length == 0)
            file.Set("authentication level", 2);
        // Set only when the key is missing or empty, so a value edited by hand in the file
        // survives every save.
        if (file.String("prompt for credentials").Length == 0)
            file.Set("prompt for credentials", 0);
        if (file.String("audiomode").Length == 0)
            file.Set("audiomode", 0);
    }

    /// <summary>
    /// Put back onto an SSH-style entry's file, everything but the name and folder.
    /// </summary>
    public void ApplyTo(SshFile file)
    {
        // Host and Port are written for every type; the branches below decide the rest.
        file.Host = Host.Trim();
        file.Port = Port;

        if (Type == ConnectionType.Telnet)
        {
            // An empty user is written only when the file already has a user key, so saving a
            // telnet entry adds no blank user line.
            if (User.Trim().Length > 0 || file.Keys.Contains("user"))
                file.User = User.Trim();

            file.JumpHost = JumpHost.Trim();
            // Telnet stops here, so a telnet file's identity, forwards, path and FTP options are
            // never touched.
            return;
        }

        file.User = User.Trim();
        file.JumpHost = JumpHost.Trim();

        // VNC keeps only host, port, user and jump host.
        if (Type != ConnectionType.Vnc)
        {
            if (Type is ConnectionType.Ssh or ConnectionType.Scp or ConnectionType.Sftp)
            {
                file.IdentityFile = IdentityFile.Trim();
                file.Legacy = Legacy;
            }

            // Forwards are written only for SSH, matching From, which reads them only for SSH.
            if (Type == ConnectionType.Ssh)
                file.Forwards = Forwards;

            if (ConnectionTypes.IsFileTransfer(Type))
                file.RemotePath = RemotePath.Trim();

            // TLS and passive mode are written only for FTP; other file-transfer types leave them
            // as the file holds them.
            if (Type == ConnectionType.Ftp)
            {
                file.Tls = Tls;
                file.Passive = Passive;
            }
        }
    }
}
