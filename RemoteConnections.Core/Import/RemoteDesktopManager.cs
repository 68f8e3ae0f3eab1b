using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace RemoteConnections.Core.Import;

/// <summary>
/// Remote Desktop Manager's XML export: the top-level <c>Connection</c> elements that carry a <c>ConnectionType</c>,
/// with each connection's host, port, user, password and key file read from its protocol section and its group read as a folder.
/// </summary>
public static class RdmFile
{
    /// <summary>
    /// Entries of these types are skipped because they are not connections.
    /// </summary>
    private static readonly HashSet<string> NotConnections = new(StringComparer.OrdinalIgnoreCase)
        { "Root", "Group", "Credential", "DataEntry", "Document", "Contact", "Attachment", "DataReport", "Template" };

    public static bool Recognizes(XDocument document) => Connections(document).Any();

    private static IEnumerable<XElement> Connections(XDocument document) => document.Descendants()
        .Where(e => e.Name.LocalName == "Connection" && Child(e, "ConnectionType") != null
                    && !e.Ancestors().Any(a => a.Name.LocalName == "Connection"));

    private static XElement? Child(XElement? element, string name) => element?.Elements()
        .FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string Text(XElement? element, params string[] names)
    {
        foreach (var name in names)
        {
            var text = Child(element, name)?.Value.Trim();
            if (text is { Length: > 0 })
                return text;
        }
        return "";
    }

    /// <summary>The user as DOMAIN\user, unless either is empty or the user already names a domain.</summary>
    public static string WithDomain(string user, string domain)
    {
        user = user.Trim();
        domain = domain.Trim();
        // A user already holding a backslash or an @ keeps its own domain.
        return user.Length == 0 || domain.Length == 0 || user.Contains('\\') || user.Contains('@')
            ? user : domain + "\\" + user;
    }

    /// <summary>
    /// Both separators are treated as folder breaks and blank parts are dropped, so "A\\ B/"
    /// becomes "A/B".
    /// </summary>
    private static string FolderOf(string group) => string.Join('/', group
        .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static int Port(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture,
        out var port) && port is > 0 and < 65536 ? port : 0;

    public static (List<ImportEntry> Entries, List<string> Folders) Read(XDocument document)
    {
        var entries = new List<ImportEntry>();
        var folders = new List<string>();
        foreach (var connection in Connections(document))
        {
            var type = Text(connection, "ConnectionType");
            var name = Text(connection, "Name");
            var folder = FolderOf(Text(connection, "Group"));
            if (type.Equals("Group", StringComparison.OrdinalIgnoreCase))
            {
                if (folder.Length > 0)
                    folders.Add(folder);
                continue;
            }
            if (NotConnections.Contains(type))
                continue;
            if (folder.Length > 0)
                folders.Add(folder);
            entries.Add(Entry(connection, type, name, folder));
        }
        // Every connection in a group adds its folder, so the list is deduplicated here.
        return (entries, folders.Distinct(StringComparer.Ordinal).ToList());
    }

    private static ImportEntry Entry(XElement connection, string type, string name, string folder)
    {
        var url = Text(connection, "Url");
        var connectionType = type.ToUpperInvariant() switch
        {
            "RDPCONFIGURED" => ConnectionType.Rdp,
            "SSHSHELL" => ConnectionType.Ssh,
            "TELNET" => ConnectionType.Telnet,
            "VNC" or "APPLEREMOTEDESKTOP" => ConnectionType.Vnc,
            "SFTP" => ConnectionType.Sftp,
            "SCP" => ConnectionType.Scp,
            "FTP" => ConnectionType.Ftp,
            _ => (ConnectionType?)null, // HTTP, RAS, Serial and the rest
        };
        var section = connectionType switch
        {
            ConnectionType.Rdp => Child(connection, "RDP"),
            ConnectionType.Ssh or ConnectionType.Telnet => Child(connection, "Terminal"),
            ConnectionType.Vnc => Child(connection, "VNC"),
            ConnectionType.Sftp => Child(connection, "Sftp") ?? Child(connection, "Ftp"),
            ConnectionType.Scp => Child(connection, "Scp"),
            ConnectionType.Ftp => Child(connection, "Ftp"),
            _ => (XElement?)null,
        };
        var host = connectionType == ConnectionType.Rdp ? url : Text(section, "Host"); // RDP keeps its host in the entry level Url
        if (host.Length == 0)
            host = url; // no host in the protocol section: the entry level Url
        // HostPort is read first and Port is used only when HostPort is empty.
        var port = Port(Text(section, "HostPort", "Port"));
        var user = Text(section, "UserName", "Username", "MsUser", "User");
        if (connectionType == ConnectionType.Rdp)
        {
            user = WithDomain(user, Text(section, "Domain"));
            if (port > 0 && port != ImportSet.RdpPort && HostPort.Split(host).Port == 0)
                host = HostPort.Join(host, port); // an RDP port other than the default rides on the host
            port = 0;
        }
        else if (connectionType != null)
        {
            var (hostPart, portPart) = HostPort.Split(host); // terminal and VNC exports sometimes keep host:port in the entry level Url
            host = hostPart;
            if (portPart > 0)
                port = portPart;
            if (port == ConnectionTypes.DefaultPort(connectionType.Value))
                port = 0; // the export wrote the protocol default out; the connection does not say a port
        }
        var passive = Text(section, "PassiveMode");
        var entry = new ImportEntry
        {
            Name = name.Length > 0 ? name : host,
            Folder = folder,
            Type = connectionType,
            SourceType = type,
            Format = ImportFormat.RemoteDesktopManager,
            Host = host,
            Port = port,
            User = user,
            IdentityFile = connectionType is ConnectionType.Ssh or ConnectionType.Sftp or ConnectionType.Scp
                ? Text(section, "PrivateKeyFileName", "PrivateKeyPath", "PrivateKeyFile") : "",
            RemotePath = connectionType is { } pt && ConnectionTypes.IsFileTransfer(pt)
                ? Text(section, "Directory", "RemoteDirectory", "Path") : "",
            Passive = !passive.Equals("false", StringComparison.OrdinalIgnoreCase),
        };
        if (connectionType == null)
            return entry; // no password is read for a protocol without a matching type
        var password = Text(section, "Password");
        if (password.Length == 0)
            password = Text(connection, "Password"); // some types keep theirs at the entry level
        if (password.Length > 0)
            entry.Password = password;
        else if (Text(section, "SafePassword", "MsSafePassword").Length > 0
                 || Text(connection, "SafePassword").Length > 0)
            entry.PasswordEncrypted = true; // protected in the export: present but not readable here
        return entry;
    }
}

/// <summary>An import line's host and port, the one representation importers and descriptions share.</summary>
public static class HostPort
{
    /// <summary>The host with its port separated off, port 0 when the host names none.</summary>
    public static (string Host, int Port) Split(string host)
    {
        host = host.Trim();
        if (host.StartsWith('['))
        {
            var close = host.IndexOf(']');
            if (close > 0)
            {
                var ip6 = host[1..close];
                var after = host[(close + 1)..];
                // NumberStyles.None rejects signs and spaces, so "[::1]:+22" keeps its port text
                // and counts as no port.
                if (after.StartsWith(':') && int.TryParse(after[1..],
                        NumberStyles.None, CultureInfo.InvariantCulture, out var bracketedPort) && bracketedPort is > 0 and < 65536)
                    return (ip6, bracketedPort);
                // Anything after the bracket other than a port means the whole text is returned
                // unchanged.
                return (after.Length == 0 ? ip6 : host, 0);
            }
        }
        var colon = host.LastIndexOf(':');
        // A host with two or more colons is a bare IPv6 address, so its final group is never taken
        // as a port.
        if (colon > 0 && host.IndexOf(':') == colon
                      && int.TryParse(host[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                      && port is > 0 and < 65536)
            return (host[..colon], port);
        return (host, 0);
    }

    /// <summary>
    /// A bare IPv6 host is bracketed, so "::1" with 2222 becomes "[::1]:2222", which Split reads
    /// back.
    /// </summary>
    public static string Join(string host, int port) => host.Contains(':') && !host.StartsWith('[')
        ? $"[{host}]:{port}" : host + ":" + port;
}
