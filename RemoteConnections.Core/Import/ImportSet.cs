using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace RemoteConnections.Core.Import;

public sealed class ImportSet
{
    /// <summary>Files larger than this are reported unreadable rather than read.</summary>
    public const long MaxFileSize = 64L * 1024 * 1024;
    public const int RdpPort = 3389;

    /// <summary>Key under which an <c>.rdp</c> file names its jump host.</summary>
    public const string RdpJumpHostKey = "belsarel jump host";

    /// <summary>Property under which a settings file names its jump host.</summary>
    public const string JsonJumpHostKey = "jumpHost";

    /// <summary>The encrypted password field of an <c>.rdp</c> file.</summary>
    private const string RdpPasswordKey = "password 51";

    private readonly List<ImportEntry> _own = [];
    private readonly List<string> _ownFolders = [];
    private readonly List<MRemoteNgFile> _mRemoteNg = [];

    /// <summary>Connections already in the destination library, which jump hosts may point at.</summary>
    public IReadOnlyList<ExistingConnection> InLocation { get; set; } = [];

    public IReadOnlyList<ImportProblem> Problems { get; }
    public IReadOnlyList<ImportFormat> Formats { get; }

    /// <summary>The files this set was read from.</summary>
    public IReadOnlyList<string> Paths { get; }

    private ImportSet(
        IReadOnlyList<string> paths,
        List<ImportProblem> problems,
        List<ImportFormat> formats)
    {
        Paths = paths;
        Problems = problems;
        Formats = formats;
    }

    /// <remarks>Builds a new list on every call; take it once per change rather than once per
    /// lookup.</remarks>
    public IReadOnlyList<ImportEntry> Entries =>
    [
        .. _own,
        .. _mRemoteNg.SelectMany(f => f.Entries),
    ];

    /// <summary>Every folder the import would create, each with all of its ancestors.</summary>
    public IReadOnlyList<string> Folders
    {
        get
        {
            List<string> folders =
            [
                .. _ownFolders,
                .. _mRemoteNg.SelectMany(f => f.Folders),
                .. Entries.Select(e => e.Folder),
            ];
            // Empty folders are dropped before expansion. Each remaining path then contributes
            // itself and every ancestor, counted once.
            return [.. folders
                .Where(f => f.Length > 0)
                .SelectMany(Ancestors)
                .Distinct(StringComparer.Ordinal)];
        }
    }

    private static IEnumerable<string> Ancestors(string folder)
    {
        string[] parts = folder.Split('/');
        // For "a/b/c" this yields "a", then "a/b", then "a/b/c".
        for (int i = 1; i <= parts.Length; i++)
            yield return string.Join('/', parts[..i]);
    }

    public bool IsLocked => _mRemoteNg.Any(f => f.IsLocked);

    /// <summary>True when the locked file is fully encrypted — its host tree is invisible until the
    /// password is given, so the window cannot show a trustworthy count yet.</summary>
    public bool HidesConnections => _mRemoteNg.Any(f => f.IsLocked && f.IsFullyEncrypted);

    public int ReadablePasswords => Entries.Count(e => e.IsSupported && !string.IsNullOrEmpty(e.Password));
    public int EncryptedPasswords => Entries.Count(e => e.IsSupported && e.PasswordEncrypted);

    public bool Unlock(string password)
    {
        bool ok = false;
        // Using |= instead of || means every locked file is offered the password, even after an
        // earlier one has opened.
        foreach (MRemoteNgFile file in _mRemoteNg.Where(f => f.IsLocked)) ok |= file.Unlock(password);

        // Hops to an encrypted host could not be resolved before it had a password.
        if (ok) ResolveJumps();
        return ok;
    }

    public static ImportSet Read(IEnumerable<string> paths, string home)
    {
        List<string> given = [.. paths];
        List<ImportProblem> problems = [];
        List<ImportFormat> formats = [];
        ImportSet set = new(given, problems, formats);

        foreach (string path in given)
        {
            // These are taken before the read so that "added nothing" can be measured against them
            // afterwards.
            int entries = set.Entries.Count;
            bool hidden = set.HidesConnections;

            // A file that was read but added nothing, and reported nothing, is reported as empty.
            ImportFormat? format = set.ReadOne(path, home, problems);
            if (format is not { } known) continue;
            if (!formats.Contains(known)) formats.Add(known);

            // A fully encrypted file adds no entries until it is unlocked, so a change in
            // HidesConnections counts as content. Without that check, such a file would be
            // reported as empty.
            if (set.Entries.Count == entries && set.HidesConnections == hidden
                && !problems.Any(p => p.Path == path))
                problems.Add(new ImportProblem(path, ImportProblemKind.Empty));
        }

        set.ResolveJumps();
        return set;
    }

    /// <summary>Loads a file into the set, or returns why it could not be read. Never throws.</summary>
    private ImportFormat? ReadOne(string path, string home, List<ImportProblem> problems)
    {
        byte[] data;
        try
        {
            // A file too large to be an export is refused before it is read into memory.
            if (new FileInfo(path).Length > MaxFileSize)
            {
                problems.Add(new ImportProblem(path, ImportProblemKind.Unreadable));
                return null;
            }

            data = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            // Not found, denied, locked, too long, a drive letter gone, a name Windows reserves —
            // all of which a good-looking stored path can produce.
            problems.Add(new ImportProblem(path, ImportProblemKind.Unreadable));
            return null;
        }

        string text = Decode(data);
        // Text that only starts like XML but does not parse falls through to the .rdp and SSH
        // config checks below.
        if (text.TrimStart().StartsWith('<'))
        {
            XDocument? xml = Xml(data);
            if (xml is not null)
            {
                if (MRemoteNgFile.Recognizes(xml))
                {
                    MRemoteNgFile file = new(xml);
                    // A fully encrypted file whose cipher is unknown cannot be opened with any
                    // password, so asking for one would only waste a retry.
                    if (file.IsFullyEncrypted && file.CipherUnknown)
                    {
                        problems.Add(new ImportProblem(path, ImportProblemKind.CannotDecrypt));
                        return null;
                    }

                    _mRemoteNg.Add(file);
                    return ImportFormat.MRemoteNG;
                }
                if (RdmFile.Recognizes(xml))
                {
                    (List<ImportEntry> entries, List<string> folders) = RdmFile.Read(xml);
                    _own.AddRange(entries);
                    _ownFolders.AddRange(folders);
                    return ImportFormat.RemoteDesktopManager;
                }

                problems.Add(new ImportProblem(path, ImportProblemKind.NotRecognized));
                return null;
            }
        }

        // A file is taken as .rdp either by its extension or by a "full address:" line, so a
        // renamed .rdp is still recognized.
        if (Path.GetExtension(path).Equals(".rdp", StringComparison.OrdinalIgnoreCase)
            || text.Split('\n').Any(l => l.TrimStart()
                .StartsWith("full address:", StringComparison.OrdinalIgnoreCase)))
        {
            RdpFile rdp = RdpFile.Parse(data);
            string cipher = rdp.String(RdpPasswordKey);
            // A cipher that cannot be decrypted leaves password null, and the entry is then
            // flagged PasswordEncrypted instead.
            string? password = cipher.Length > 0 ? RdpPassword.Decrypt(cipher) : null;
            _own.Add(new ImportEntry
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Type = ConnectionType.Rdp,
                SourceType = "rdp",
                Format = ImportFormat.RdpFile,
                Host = rdp.String("full address").Trim(),
                User = rdp.String("username").Trim(),
                RdpBytes = data,
                Password = password,
                PasswordEncrypted = cipher.Length > 0 && password is null,
            });
            return ImportFormat.RdpFile;
        }
        if (SshConfigFile.Recognizes(text))
        {
            _own.AddRange(SshConfigFile.Read(path, home));
            return ImportFormat.SshConfig;
        }

        problems.Add(new ImportProblem(path, ImportProblemKind.NotRecognized));
        return null;
    }

    /// <summary>Decodes by byte-order mark: UTF-16 little or big endian, else UTF-8 with or without
    /// one.</summary>
    private static string Decode(byte[] data)
    {
        // The byte-order mark is stripped before decoding, so a leading "<" check is not thrown
        // off by it.
        if (data.Length >= 2 && data[0] == 0xff && data[1] == 0xfe)
            return System.Text.Encoding.Unicode.GetString(data, 2, data.Length - 2);
        if (data.Length >= 2 && data[0] == 0xfe && data[1] == 0xff)
            return System.Text.Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        if (data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf)
            return System.Text.Encoding.UTF8.GetString(data, 3, data.Length - 3);
        // Without a byte-order mark the data is read as UTF-8.
        return System.Text.Encoding.UTF8.GetString(data);
    }

    /// <summary>Parses with external entities and DTDs disabled — these files may be shared.</summary>
    private static XDocument? Xml(byte[] data)
    {
        // Ignore drops a DOCTYPE instead of failing the file; with no resolver external entities stay
        // refused, and the character cap bounds internal entity expansion.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024,
        };
        try
        {
            using XmlReader reader = XmlReader.Create(new MemoryStream(data), settings);
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>The library's connections as identities, for duplicate and jump-host matching.</summary>
    public static IReadOnlyList<ExistingConnection> Existing(ConnectionLibrary library)
    {
        List<ExistingConnection> list = [];
        list.AddRange(library.Connections.Select(c =>
        {
            // Only types stored as JSON settings carry a port here; every other type uses 0.
            int port = ConnectionTypes.UsesJsonFile(c.Type) ? library.Settings(c).Port : 0;
            // This path is relative to the library root and uses forward slashes, the same form
            // that locationOf uses in Write.
            string path = Path.GetRelativePath(library.Root, c.Path).Replace('\\', '/');
            return new ExistingConnection(
                ConnectionIdentity.Of(c.Type, c.Host, port, c.User),
                c.Name, c.Host.Trim(), c.User.Trim(),
                port == ConnectionTypes.DefaultPort(c.Type) ? 0 : port, path);
        }));
        return list;
    }

    /// <summary>All identities across the given libraries, for duplicate detection on import.</summary>
    public static IReadOnlyList<ConnectionIdentity> Existing(IEnumerable<ConnectionLibrary> libraries)
    {
        List<ConnectionIdentity> ids = [];
        ids.AddRange(libraries.SelectMany(Existing).Select(c => c.Identity));
        return ids;
    }

    /// <summary>Classifies every entry against the set itself and against the destination.</summary>
    /// <remarks>Compares by identity — type, host, port, user — not by name.</remarks>
    public void MarkDuplicates(IEnumerable<ConnectionIdentity> existing)
    {
        HashSet<ConnectionIdentity> known = [.. existing];
        HashSet<ConnectionIdentity> seen = [];
        foreach (ImportEntry entry in Entries)
        {
            if (entry.Type is not { } type)
            {
                entry.Duplicate = ImportDuplicate.None;
                continue;
            }

            ConnectionIdentity identity = Identity(entry, type);
            // Existing is tested before seen.Add, so an entry the library already has is never
            // recorded in seen. Among the rest, the first copy is None and each later copy is
            // InFile.
            entry.Duplicate = known.Contains(identity) ? ImportDuplicate.Existing
                : !seen.Add(identity) ? ImportDuplicate.InFile
                : ImportDuplicate.None;
        }
    }

    private static ConnectionIdentity Identity(ImportEntry entry, ConnectionType type) =>
        ConnectionIdentity.Of(type, entry.Host, entry.Port, entry.User);

    /// <summary>Marks whatever can be imported, and nothing the library already holds.</summary>
    public void SelectDefaults()
    {
        // Selection changes what counts as chosen, so jump hosts are re-derived right after it.
        foreach (ImportEntry entry in Entries)
            entry.Selected = entry.IsSupported && entry.Duplicate == ImportDuplicate.None;
        ResolveJumps();
    }

    /// <summary>Re-derives every host's jump host from the current selection and the destination.</summary>
    /// <remarks>It has to run again whenever either changes. Each chain is followed one hop at a time,
    /// and a hop that two chains share is decided once. A hop is looked for among what the import
    /// chose first, then among the destination's connections in path order.</remarks>
    public void ResolveJumps()
    {
        IReadOnlyList<ImportEntry> entries = Entries;
        List<ImportEntry> ssh = [.. entries.Where(e => e.Type == ConnectionType.Ssh)];
        List<ImportEntry> chosen = [.. ssh.Where(e => e.Selected)];
        List<ImportEntry> others = [.. ssh.Where(e => !e.Selected)];
        // Sorting by path makes the first library match the same on every run.
        List<ExistingConnection> located = [.. InLocation.Where(c => c.Identity.Type == ConnectionType.Ssh)
            .OrderBy(c => c.PathInLocation, StringComparer.Ordinal)];
        foreach (ImportEntry entry in entries)
        {
            // All three results are cleared first, so an entry that no longer has a chain keeps no
            // stale jump host from an earlier run.
            entry.JumpHost = null;
            entry.JumpExisting = null;
            entry.MissingHop = null;
        }

        // What each host needs an immediate hop out of — how far its chain goes beyond it. Worked out
        // end to end first, so a hop two chains share is decided once, and all by the same rule.
        var needsHop = new Dictionary<ImportEntry, IReadOnlyList<string>>(ReferenceEqualityComparer.Instance);
        foreach (ImportEntry entry in ssh.Where(e => e.ProxyJump.Count > 0))
            needsHop[entry] = entry.ProxyJump;
        var pending = new Queue<ImportEntry>(needsHop.Keys);
        while (pending.TryDequeue(out ImportEntry? host))
        {
            IReadOnlyList<string> chain = needsHop[host];
            // A chain of one hop names a host that connects directly, so there is nothing further
            // out to hand on to it.
            if (chain.Count < 2) continue;

            // A hop that is the host itself, or one that only connects directly, carries no chain.
            ImportEntry? hop = HopFor(chain[^1], chosen, others, located).Chosen;
            // A hop that resolves to the host itself, or to nothing, has no chain of its own to
            // carry.
            if (hop is null || ReferenceEquals(hop, host)) continue;
            if (hop.DirectOnly) continue;

            // The first chain to reach a shared hop decides what that hop jumps through, and later
            // chains leave it alone. This also keeps a cycle of hops from looping forever.
            if (needsHop.ContainsKey(hop)) continue;
            // The hop inherits the chain minus its own last element. For example, host H with
            // ProxyJump ["x", "y", "z"] jumps through z, and z is then given ["x", "y"] so that it
            // jumps through y.
            needsHop[hop] = chain.Take(chain.Count - 1).ToList();
            pending.Enqueue(hop);
        }

        foreach ((ImportEntry host, IReadOnlyList<string> chain) in needsHop)
        {
            (ImportEntry? chosenHop, ExistingConnection? existingHop) = HopFor(chain[^1], chosen, others, located);
            // A chosen hop that is the host itself is passed over, so the host falls back to a
            // library connection or a missing hop.
            if (ReferenceEquals(chosenHop, host)) (chosenHop, existingHop) = HopFor(chain[^1], [], others, located);
            if (chosenHop is not null) host.JumpHost = chosenHop;
            else if (existingHop is not null) host.JumpExisting = existingHop;
            else host.MissingHop = chain[^1];
        }
    }

    /// <summary>Port 0 stands for the SSH default.</summary>
    private static int SshPort(int port) => port == 0 ? 22 : port;

    private static bool Agrees(SshConfigFile.Hop hop, string user, int port, bool server)
    {
        // An empty hop user matches any user; otherwise the comparison is exact and
        // case-sensitive.
        if (hop.User.Length > 0 && !hop.User.Equals(user.Trim(), StringComparison.Ordinal)) return false;

        // Matched by address, both ports are compared with their defaults filled in; matched by name,
        // a hop without a port agrees with any.
        return server ? SshPort(hop.Port) == SshPort(port) : hop.Port == 0 || hop.Port == SshPort(port);
    }

    // Splits each path through the same rule folders are created by, so a typed "a/b", a stray
    // trailing slash and a name taken from a file all land on the same directory.
    private static string[] SafeParts(string folder) =>
        folder.Split('/').Select(FolderPaths.SafeFileName).Where(p => p.Length > 0).ToArray();

    /// <summary>Writes the selected entries under the given folder of <paramref name="root"/>.</summary>
    public ImportOutcome Write(
        string root, string folder, IPasswordStore passwords, ConnectionSettings defaults,
        string newName, CancellationToken cancel = default)
    {
        List<string> failures = [];
        List<string> written = [];

        string rootFull;
        string target;
        try
        {
            rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            return new ImportOutcome(0, 0, 0, written, [ex.Message]);
        }
        target = Path.Combine([rootFull, .. SafeParts(folder)]);
        // Neither the root nor the target folder is created here, so both must already exist.
        if (!Directory.Exists(rootFull) || !Directory.Exists(target))
            return new ImportOutcome(0, 0, 0, written, [new DirectoryNotFoundException(target).Message]);

        // What the destination already holds, read afresh, so jump hosts can point at connections
        // that are already there.
        ConnectionLibrary destination = new(rootFull, null, true);
        destination.Reload();
        // The destination is read afresh and jumps are re-resolved against it before any names are
        // chosen.
        InLocation = Existing(destination);
        ResolveJumps();

        // What to write and where, decided before anything is created, so a jump host the import
        // writes itself is known by the path it will have.
        List<(ImportEntry Entry, ConnectionType Type, string File)> placed = [];
        Dictionary<ImportEntry, string> locationOf = new(ReferenceEqualityComparer.Instance);
        // Names are compared without regard to case, per directory, so "Web.json" and "web.json"
        // count as a clash.
        var usedNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (ImportEntry entry in Entries.Where(e => e.Selected && e.IsSupported))
        {
            ConnectionType type = entry.Type!.Value;
            string dir = Path.Combine([target, .. SafeParts(entry.Folder)]);
            string core = FolderPaths.SafeFileName(entry.Name);
            // If the name is empty, the file is named after the host, and failing that after
            // newName.
            if (core.Length == 0) core = FolderPaths.SafeFileName(entry.Host);
            if (core.Length == 0) core = FolderPaths.SafeFileName(newName);

            if (!usedNames.TryGetValue(dir, out HashSet<string>? names))
            {
                names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A folder that cannot be listed only loses its collision check; writing still
                // never replaces an existing file.
                try
                {
                    if (Directory.Exists(dir))
                        names.UnionWith(Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OfType<string>());
                }
                catch (Exception ex) when (IsFileError(ex)) { }
                usedNames[dir] = names;
            }
            // Files are named after the display name, so a number keeps two alike names from
            // landing on the same file.
            string file = core + ConnectionTypes.Extension(type);
            // If "web.json" is taken, the next tries are "web 2.json", then "web 3.json", and so
            // on.
            for (int n = 2; names.Contains(file); n++)
                file = $"{core} {n}{ConnectionTypes.Extension(type)}";
            names.Add(file);

            string finalPath = Path.Combine(dir, file);
            placed.Add((entry, type, finalPath));
            // Every placed entry is recorded before any writing, so a jump host written later in
            // the loop can still be pointed at.
            locationOf[entry] = Path.GetRelativePath(rootFull, finalPath).Replace('\\', '/');
        }

        List<ImportEntry> passwordEntries = [];
        foreach ((ImportEntry entry, ConnectionType type, string file) in placed)
        {
            // Cancelling stops before the next file is written, and passwords are saved only for
            // files already written.
            if (cancel.IsCancellationRequested) break;
            // A host can be fulfilled by one the user already has, which only has a path to point at.
            string? jump = entry.JumpHost is { } hop ? locationOf.GetValueOrDefault(hop)
                : entry.JumpExisting?.PathInLocation;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                WriteNew(file, Contents(entry, type, defaults, jump));
                written.Add(file);

                // Only files that were actually written, and that have both a password and a key,
                // reach the store.
                if (!string.IsNullOrEmpty(entry.Password) && entry.PasswordKey.Length > 0)
                    passwordEntries.Add(entry);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                failures.Add(ex.Message);
            }
        }

        // Passwords of written connections go to the store once per key; a key the store already
        // holds is left alone and counted as lost.
        int keys = 0;
        int keysLost = 0;
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (ImportEntry entry in passwordEntries)
        {
            string key = entry.PasswordKey;
            // Where several entries share a key, only the first one's password is offered.
            if (!seen.Add(key)) continue;
            bool ok;
            try
            {
                // The settings were already written — a password-store failure (read-only media,
                // denied vault) must not turn the whole import into failures.
                ok = !passwords.Has(key) && passwords.Save(key, entry.Password!);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                or UnauthorizedAccessException)
            {
                ok = false;
            }
            if (ok) keys++; else keysLost++;
        }

        return new ImportOutcome(written.Count, keys, keysLost, written, failures);
    }

    /// <summary>Writes <c>path</c> without ever replacing what is already there.</summary>
    /// <remarks>The bytes go to a temporary file beside it first, which is moved into place only if
    /// nothing has taken the name in the meantime.</remarks>
    private static void WriteNew(string path, byte[] bytes)
    {
        string temp = Path.Combine(
            Path.GetDirectoryName(path)!, $"~{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The full contents are on disk before the name appears, so a reader never sees a
            // partial file.
            File.WriteAllBytes(temp, bytes);
            // Create-or-fail: if the name was taken in the meantime this throws.
            File.Move(temp, path, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary file is gone. It is left behind only when the
            // write or the move fails, and then it is removed here.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>The bytes an import writes for one entry.</summary>
    /// <remarks><paramref name="jumpHost"/> is the library-relative path of the entry's jump host,
    /// if it has one.</remarks>
    internal static byte[] Contents(
        ImportEntry entry, ConnectionType type, ConnectionSettings defaults,
        string? jumpHost = null)
    {
        // An imported .rdp keeps its own settings, less its stored password.
        if (type == ConnectionType.Rdp && entry.RdpBytes is { } original)
        {
            RdpFile rdp = RdpFile.Parse(original);
            while (rdp.Has(RdpPasswordKey)) rdp.Remove(RdpPasswordKey);
            if (jumpHost is not null) rdp.Set(RdpJumpHostKey, jumpHost);
            return rdp.ToBytes();
        }

        ConnectionSettings settings = defaults with
        {
            Type = type,
            Name = entry.Name,
            Folder = "",
            Host = entry.Host,
            User = entry.User,
            Port = entry.Port > 0 ? entry.Port : ConnectionTypes.DefaultPort(type),
            IdentityFile = type is ConnectionType.Ssh or ConnectionType.Sftp or ConnectionType.Scp
                ? entry.IdentityFile : "",
            Legacy = false,
            RemotePath = ConnectionTypes.IsFileTransfer(type) ? entry.RemotePath : "",
            Tls = false,
            Passive = entry.Passive,
            Gateway = "",
            AllMonitors = false,
        };

        if (type == ConnectionType.Rdp)
        {
            RdpFile fresh = new();
            settings.ApplyTo(fresh);
            if (jumpHost is not null) fresh.Set(RdpJumpHostKey, jumpHost);
            return fresh.ToBytes();
        }

        SshFile ssh = new();
        settings.ApplyTo(ssh);
        byte[] json = ssh.ToBytes();
        if (jumpHost is null) return json;

        // The jump host is added as a plain JSON property and then parsed back through SshFile, so
        // the bytes written still come from SshFile's own serialization.
        JsonObject node = (JsonObject)JsonNode.Parse(json)!;
        node[JsonJumpHostKey] = jumpHost;
        return SshFile.Parse(System.Text.Encoding.UTF8.GetBytes(node.ToJsonString())).ToBytes();
    }
    /// <summary>
    /// These are the failures that file and path calls throw for bad, missing or inaccessible
    /// paths. Anything else propagates.
    /// </summary>
    private static bool IsFileError(Exception ex) => ex is IOException or UnauthorizedAccessException
        or System.Security.SecurityException or NotSupportedException or ArgumentException;

    /// <summary>Finds the imported host or library connection a hop names.</summary>
    private static (ImportEntry? Chosen, ExistingConnection? Existing) HopFor(
        string text, List<ImportEntry> chosen, List<ImportEntry> others, List<ExistingConnection> located)
    {
        var hop = SshConfigFile.Hop.Parse(text);
        // A hop with no host part matches nothing.
        if (hop.Host.Length == 0) return default;

        // Among the chosen hosts an SSH config alias wins over another format's name, and either over
        // a host address.
        bool Named(string name) => name.Equals(hop.Host, StringComparison.OrdinalIgnoreCase);
        bool Addressed(string host) => host.Equals(hop.Host, StringComparison.OrdinalIgnoreCase);
        // Name matches are tried before address matches, and SSH config aliases before any other
        // format's names.
        ImportEntry? chosenHop = chosen.FirstOrDefault(e =>
                e.Format == ImportFormat.SshConfig && Named(e.Name) && Agrees(hop, e.User, e.Port, false))
            ?? chosen.FirstOrDefault(e =>
                e.Format != ImportFormat.SshConfig && Named(e.Name) && Agrees(hop, e.User, e.Port, false))
            ?? chosen.FirstOrDefault(e => Addressed(e.Host) && Agrees(hop, e.User, e.Port, true));
        if (chosenHop is not null) return (chosenHop, null);

        // A matching config host left out because the library already has it points at that
        // library copy.
        ImportEntry? left = others.FirstOrDefault(e =>
            e.Format == ImportFormat.SshConfig && e.Duplicate == ImportDuplicate.Existing
            && Named(e.Name) && Agrees(hop, e.User, e.Port, false));
        if (left is not null)
        {
            ExistingConnection? found = located.FirstOrDefault(
                c => c.Identity == Identity(left, ConnectionType.Ssh));
            if (found is not null) return (null, found);
        }

        // Otherwise a library connection, by name first and then by address.
        ExistingConnection? existing = located.FirstOrDefault(c =>
                Named(c.Name) && Agrees(hop, c.User, c.Port, false))
            ?? located.FirstOrDefault(c => Addressed(c.Host) && Agrees(hop, c.User, c.Port, true));
        return (null, existing);
    }
}
