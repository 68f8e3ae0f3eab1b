/*
 * Turns an OpenSSH client config into one SSH import entry per literal host name. Parse walks the
 * file and any Include targets, up to nine levels deep, starting a new Block at each Host or Match
 * line and adding every other option to the latest block. Read then collects the names without
 * wildcards from Host blocks and, for each name, merges options from the leading block and from
 * each Host block whose patterns match it, the first value winning. Match blocks only keep their
 * options away from the block above; Read applies none of them.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RemoteConnections.Core.Import;

/// <summary>
/// Reads a <c>.ssh/config</c>: just the option lines ssh parses, not comments or spacing.
/// </summary>
public static partial class SshConfigFile
{
    /// <summary>Whether the text has a <c>Host</c> line.</summary>
    public static bool Recognizes(string text) =>
        text.Split('\n').Any(line => HostLine().IsMatch(line));

    /// <summary>
    /// Host must be followed by '=' or whitespace and then a non-space character, so "Hostname x"
    /// fails because 'n' is neither.
    /// </summary>
    [GeneratedRegex(@"^\s*Host(\s*=\s*|\s+)\S", RegexOptions.IgnoreCase)]
    private static partial Regex HostLine();

    /// <param name="home">The account SSH reads, to expand <c>~</c>, <c>%d</c> and <c>%h</c>.</param>
    public static List<ImportEntry> Read(string path, string home)
    {
        // everything from the start applies until the first Host or Match
        var blocks = new List<Block> { new([], false, []) };
        Parse(path, home, blocks, 0);

        // a name with a pattern in it is a restriction on hosts, not a host
        var names = new List<string>();
        // Names keep their first spelling and later duplicates are dropped ignoring case, so "web"
        // then "WEB" yields one entry.
        foreach (var block in blocks.Where(static item => !item.IsMatch))
        {
            foreach (var pattern in block.Patterns)
            {
                if (pattern.IndexOfAny(['*', '?', '!']) < 0 && !names.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(pattern);
                }
            }
        }

        var entries = new List<ImportEntry>();
        foreach (var name in names)
        {
            // each option takes the first value found
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var block in blocks)
            {
                // The leading block has no patterns and applies to every name; any other block
                // needs Matches to be true, so "Host * !bastion" is skipped for "bastion".
                if (block.IsMatch || (block.Patterns.Length > 0 && !Matches(block.Patterns, name)))
                {
                    continue;
                }
                foreach (var (key, option) in block.Options)
                {
                    // TryAdd keeps the first value in file order, counting included files where
                    // their Include line stands, so an earlier setting beats a later one.
                    options.TryAdd(key, option);
                }
            }
            // HostName gets %d and %h expanded; without it the Host name itself becomes the
            // address.
            var host = options.TryGetValue("hostname", out var configured) ? Expand(configured, name, home) : name;
            // Digits only, since NumberStyles.None rejects signs and spaces; a value outside 1 to
            // 65535, or 22, gives 0, so "Port 22" and "Port +2222" both give 0.
            var port = options.TryGetValue("port", out var value) && int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed is > 0 and < 65536 && parsed != 22 ? parsed : 0;
            // "IdentityFile none" leaves no key; otherwise the path is expanded first, e.g.
            // "%d/.ssh/id" with home /home/u becomes /home/u/.ssh/id before StoredKey.
            var identity = options.TryGetValue("identityfile", out var file) && !file.Equals("none", StringComparison.OrdinalIgnoreCase) ? StoredKey(Expand(file, name, home), home) : "";
            var configuredJump = options.TryGetValue("proxyjump", out var jump);
            // "ProxyJump none" marks the host direct-only with no hops; any other value splits on
            // commas into trimmed hops, e.g. "a, b" gives [a, b].
            var direct = configuredJump && jump!.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
            var via = configuredJump && !direct ? jump!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
            entries.Add(new ImportEntry
            {
                Name = name,
                Type = ConnectionType.Ssh,
                SourceType = "Host",
                Format = ImportFormat.SshConfig,
                Host = host,
                Port = port,
                User = options.GetValueOrDefault("user") ?? "",
                IdentityFile = identity,
                ProxyJump = via,
                DirectOnly = direct,
            });
        }
        return entries;
    }

    /// <summary>
    /// Patterns from a Host line, or none; IsMatch set for a Match line; and the options that
    /// follow in file order, under lower-cased keys.
    /// </summary>
    private sealed record Block(string[] Patterns, bool IsMatch, List<(string Key, string Value)> Options);

    /// <summary>
    /// A stored path: <c>~/</c> when under the account's home, either way round a Windows path is written.
    /// </summary>
    private static string StoredKey(string path, string home)
    {
        // A leading ~/ or ~\ is kept as ~/ with backslashes in the rest turned to slashes, e.g.
        // ~\keys\id becomes ~/keys/id.
        if (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith(@"~\", StringComparison.Ordinal))
        {
            return "~/" + path[2..].Replace('\\', '/');
        }
        // Only fully qualified paths are passed to SshFile; relative paths, and paths the platform
        // rejects, come back unchanged.
        try { return Path.IsPathFullyQualified(path) ? SshFile.StoredKeyPath(path, home) : path; }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary><c>%d</c> the account's home, <c>%h</c> the host being connected to, <c>%%</c> a percent.</summary>
    private static string Expand(string value, string host, string home)
    {
        var output = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            // A lone % at the very end is copied as it is.
            if (value[i] != '%' || i + 1 >= value.Length)
            {
                output.Append(value[i]);
                continue;
            }
            // The pair is consumed by ++i: unknown tokens keep their percent, so %u stays %u, and
            // "a%%h" gives "a%h" because the h after %% is never read as a token.
            output.Append(value[++i] switch
            {
                'd' => home,
                'h' => host,
                '%' => "%",
                var letter => "%" + letter,
            });
        }
        return output.ToString();
    }

    /// <summary>
    /// A negated pattern that matches rejects the name at once, wherever it stands; otherwise at
    /// least one positive pattern must match, so a line of only negations matches nothing.
    /// </summary>
    private static bool Matches(string[] patterns, string name)
    {
        var matched = false;
        foreach (var pattern in patterns)
        {
            var refuse = pattern.StartsWith('!');
            if (!Glob(refuse ? pattern[1..] : pattern).IsMatch(name))
            {
                continue;
            }
            if (refuse)
            {
                return false;
            }
            matched = true;
        }
        return matched;
    }

    /// <summary>A <c>Host</c> pattern: <c>*</c> any run and <c>?</c> one character, whole name, ignoring case.</summary>
    private static Regex Glob(string pattern) =>
        new($"^{Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".")}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Keyword, rest: quotes group a word across spaces, a <c>#</c> outside them starts a comment.</summary>
    private static (string Key, List<string> Words)? Split(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
        {
            return null;
        }
        // The keyword runs up to whitespace or '=', so "Port=22", "Port = 22" and "Port 22" all
        // give key Port with the single word 22.
        var key = 0;
        while (key < line.Length && !char.IsWhiteSpace(line[key]) && line[key] != '=')
        {
            key++;
        }
        var rest = line[key..].TrimStart();
        if (rest.StartsWith('='))
        {
            rest = rest[1..];
        }

        var words = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var started = false;        // a word can be quoted, and empty
        foreach (var character in rest)
        {
            // Quotes toggle without being kept, so "\"a b\"" is the one word a b and "\"\"" is an
            // empty word.
            if (character == '"')
            {
                inQuotes = !inQuotes;
                started = true;
            }
            else if (!inQuotes && character == '#' && current.Length == 0 && !started)
            {
                break;
            }
            else if (!inQuotes && char.IsWhiteSpace(character))
            {
                if (current.Length > 0 || started)
                {
                    words.Add(current.ToString());
                }
                current.Clear();
                started = false;
            }
            else
            {
                current.Append(character);
            }
        }
        if (current.Length > 0 || started)
        {
            words.Add(current.ToString());
        }
        // A line that begins with '=' has no keyword and is dropped.
        return key > 0 ? (line[..key], words) : null;
    }

    private static void Parse(string path, string home, List<Block> blocks, int depth)
    {
        // Recursion stops past depth 8, which also ends an Include loop such as a file that
        // includes itself.
        if (depth > 8)
        {
            return;
        }
        string[] lines;
        try
        {
            // Files over 64 MiB and any read failure are skipped without error, leaving the blocks
            // parsed so far.
            if (new FileInfo(path).Length > 64L * 1024 * 1024)
            {
                return;
            }
            lines = File.ReadAllLines(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            return;
        }
        foreach (var line in lines)
        {
            if (Split(line) is not (var key, var words))
            {
                continue;
            }
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                // Empty quoted words are left out of the patterns.
                blocks.Add(new Block([.. words.Where(static word => word.Length > 0)], false, []));
            }
            else if (key.Equals("Match", StringComparison.OrdinalIgnoreCase))
            {
                // A Match line gets an empty block so the options after it are held apart from the
                // previous block.
                blocks.Add(new Block([], true, []));
            }
            else if (key.Equals("Include", StringComparison.OrdinalIgnoreCase))
            {
                // Each argument may expand to several files, parsed in place so their blocks and
                // options land at this point in order.
                foreach (var included in words)
                {
                    foreach (var file in Included(included, home))
                    {
                        Parse(file, home, blocks, depth + 1);
                    }
                }
            }
            else if (words.Count > 0)
            {
                // Only the first word of a value is kept; an option with no words is ignored.
                blocks[^1].Options.Add((key.ToLowerInvariant(), words[0]));
            }
        }
    }

    /// <summary>An <c>Include</c> argument, relative paths under <c>.ssh</c>, <c>*</c> across file names only.</summary>
    private static IEnumerable<string> Included(string argument, string home)
    {
        string path;
        try
        {
            path = argument.StartsWith("~/", StringComparison.Ordinal) || argument.StartsWith(@"~\", StringComparison.Ordinal)
                ? Path.Combine(home, argument[2..])
                : Path.IsPathRooted(argument) ? argument : Path.Combine(home, ".ssh", argument);
        }
        catch (ArgumentException)
        {
            return [];
        }
        var directory = Path.GetDirectoryName(path);
        var pattern = Path.GetFileName(path);
        if (directory is null || pattern.Length == 0)
        {
            return [];
        }
        // Without a wildcard the file must exist; wildcards act on the file name only, and matches
        // are read in ordinal name order.
        if (pattern.IndexOfAny(['*', '?']) < 0)
        {
            return File.Exists(path) ? [path] : [];
        }
        try
        {
            return Directory.EnumerateFiles(directory, pattern).Order(StringComparer.Ordinal).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            return [];
        }
    }

    public readonly record struct Hop(string User, string Host, int Port)
    {
        /// <summary><c>user@host:port</c>, the user part optional, an <c>ssh://</c> prefix allowed.</summary>
        public static Hop Parse(string text)
        {
            text = text.Trim();
            if (text.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
            {
                text = text[6..].TrimEnd('/');
            }
            var user = "";
            // The last @ is used, so "a@b@h" gives user a@b and host text h.
            var at = text.LastIndexOf('@');
            if (at >= 0)
            {
                user = text[..at];
                text = text[(at + 1)..];
            }
            var (host, port) = HostPort.Split(text);
            return new Hop(user, host, port);
        }
    }
}
