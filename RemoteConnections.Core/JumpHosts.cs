using System.Text;

namespace RemoteConnections.Core;

// How an SSH connection names the hosts it jumps through: a reference is the path of another SSH
// connection file, '/'-separated and relative to the location root.
public static class JumpHosts
{
    public const string RdpKey = "belsarel jump host";

    public const int MaxHops = 8;

    public static bool CanUseJumpHost(this ConnectionType type) => Enum.IsDefined(type);

    // A host starting with '-' would read as an option to ssh; only letters, digits and '-', '.', ':', '_'
    // are allowed.
    public static bool IsSafeHost(string host) =>
        host.Length > 0 && !host.StartsWith('-') && host.All(c =>
            char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    // The directory the connection's folder path is relative to: one level up from the connection's
    // directory per folder segment.
    public static string LocationRoot(string connectionPath, string folder)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(connectionPath)) ?? "";
        // For example folder "a/b" climbs its Depth, two levels; an empty folder stays in the
        // connection's directory, and the climb stops at a filesystem root.
        for (var up = FolderPaths.Depth(folder); up > 0; up--)
        {
            var parent = Path.GetDirectoryName(directory);
            if (parent is null) break;
            directory = parent;
        }
        return directory;
    }

    public static string Reference(string locationRoot, string jumpPath) =>
        Nfc(Path.GetRelativePath(locationRoot, jumpPath).Replace(Path.DirectorySeparatorChar, '/'));

    // NFC so a reference written in one composition still finds a file name stored in another; text that
    // cannot be normalized is left as it is.
    public static string Nfc(string text)
    {
        try
        {
            return text.IsNormalized(NormalizationForm.FormC) ? text : text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }

    // The expected file for a reference, '/'-separated from the root. Absolute references, empty or
    // relative segments, invalid characters and anything but an SSH connection file give null.
    public static string? PathOf(string locationRoot, string reference)
    {
        var name = reference.Trim();
        if (name.Length == 0 || name.StartsWith('/') || name.Contains('\\') || name.Contains('\0') || name.Contains(':'))
            return null;
        var parts = name.Split('/');
        if (parts.Any(part => part.Trim().Length == 0 || part is "." or ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return null;
        return ConnectionTypes.FromExtension(Path.GetExtension(name)) != ConnectionType.Ssh
            ? null
            : Path.Combine([locationRoot, .. parts]);
    }

    public static bool Same(string a, string b) =>
        ConnectionLibrary.PathComparer.Equals(Nfc(a.Trim()), Nfc(b.Trim()));

    // The file a reference means: exact path first, then a walk step by step that compares names with the
    // library's path comparer.
    public static string? FindFile(string locationRoot, string reference)
    {
        var exact = PathOf(locationRoot, reference);
        if (exact is null) return null;
        if (File.Exists(exact)) return exact;

        // Names match after NFC normalization of both sides.
        var directory = locationRoot;
        // Steps come from the trimmed, normalized reference, and PathOf has already rejected
        // empty, "." and ".." segments.
        var steps = Nfc(reference.Trim()).Split('/');
        for (var i = 0; i < steps.Length; i++)
        {
            var last = i == steps.Length - 1;
            string? next = null;
            try
            {
                // Only the last step matches files; earlier steps match directories, and the first
                // match in enumeration order wins.
                next = (last ? Directory.EnumerateFiles(directory) : Directory.EnumerateDirectories(directory))
                    .FirstOrDefault(entry => ConnectionLibrary.PathComparer.Equals(Nfc(Path.GetFileName(entry)), steps[i]));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            if (next is null) return null;
            directory = next;
        }
        return directory;
    }

    // The reference as it reads to a person: without the extension, with arrows between the names.
    public static string DisplayName(string reference)
    {
        var name = reference.Trim();
        var extension = Path.GetExtension(name);
        if (ConnectionTypes.FromExtension(extension) is not null) name = name[..^extension.Length];
        return name.Replace("/", " › ");
    }

    // Follows the references until a connection with no jump host; the hops come out in the order they
    // are connected. A missing or unreadable file, a loop, too many hops or an unusable host gives a
    // problem instead.
    public static JumpRoute Resolve(string locationRoot, string connectionPath, string reference)
    {
        if (reference.Trim().Length == 0) return JumpRoute.Direct;

        var chain = new List<JumpHop>();
        // The starting connection is seeded so a chain that leads back to it counts as a loop.
        var visited = new HashSet<string>(ConnectionLibrary.PathComparer) { Nfc(Path.GetFullPath(connectionPath)) };
        var current = reference;
        while (current.Trim().Length > 0)
        {
            var name = DisplayName(current);
            var file = FindFile(locationRoot, current);
            if (file is null) return new JumpRoute([], JumpProblem.NotFound, name);

            file = Path.GetFullPath(file);
            // A repeated file or a chain longer than MaxHops both report Circle, with no hops.
            if (!visited.Add(Nfc(file)) || chain.Count >= MaxHops) return new JumpRoute([], JumpProblem.Circle);

            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { return new JumpRoute([], JumpProblem.NotFound, name); }

            if (!SshFile.TryParse(bytes, out var ssh, out _)) return new JumpRoute([], JumpProblem.NotFound, name);

            var hop = new JumpHop(
                Path.GetFileNameWithoutExtension(file), file,
                ssh.Host.Trim(), ssh.PortOr(22), ssh.User.Trim(), ssh.IdentityFile, ssh.Legacy);
            if (!hop.IsUsable) return new JumpRoute([], JumpProblem.NoServer, hop.Name);

            // Each reference found is the hop before the previous one, so inserting at the front
            // leaves the first hop to connect at index 0.
            chain.Insert(0, hop);
            current = ssh.JumpHost;
        }
        return new JumpRoute(chain);
    }

    // A reference to a moved or renamed file, or into a moved folder, is rewritten to the new place;
    // null when the move does not touch it.
    public static string? Moved(string reference, string from, string to, bool folder)
    {
        var value = Nfc(reference.Trim());

        from = Nfc(from);
        to = Nfc(to);

        // Comparison follows the library comparer: case-insensitive only when that comparer is
        // OrdinalIgnoreCase.
        var comparison = ConnectionLibrary.PathComparer == StringComparer.OrdinalIgnoreCase
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // A file move matches the whole reference only, never a prefix.
        if (!folder) return string.Equals(value, from, comparison) ? to : null;

        // The trailing '/' keeps folder "a" from matching a reference under "ab"; for example
        // "a/x.ssh" moved from "a" to "c" becomes "c/x.ssh".
        var prefix = from + "/";
        return value.StartsWith(prefix, comparison) ? to + "/" + value[prefix.Length..] : null;
    }
}

public sealed record JumpRoute(IReadOnlyList<JumpHop> Hops, JumpProblem? Problem = null, string Name = "")
{
    public static readonly JumpRoute Direct = new([], null);
    public bool IsDirect => Hops.Count == 0 && Problem is null;
}
