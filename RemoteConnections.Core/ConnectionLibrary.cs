using System.IO;
using System.Runtime.InteropServices;

namespace RemoteConnections.Core;

/// <summary>
/// The set of connections described by a folder of connection files.
/// It loads the folder's contents, makes connections, and keeps the folder's structure.
/// </summary>
public sealed class ConnectionLibrary
{
	/// <summary>Paths are compared the way the platform compares them, without case on Windows.</summary>
	public static readonly StringComparer PathComparer =
		OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
			? StringComparer.OrdinalIgnoreCase
			: StringComparer.Ordinal;

	private readonly Func<string, bool> _recycle;

	/// <summary>Opens the folder of connections at <paramref name="root"/>.</summary>
	/// <param name="recycle">
	/// Delivers a file or a folder to the operating system's Recycle Bin and gives
	/// <see langword="false"/> when it cannot, so the item is deleted outright instead.
	/// </param>
	/// <param name="readOnly">A read-only library refuses every change.</param>
	public ConnectionLibrary(string root, Func<string, bool>? recycle = null, bool readOnly = false)
	{
		// The full path with no trailing separator, so Path.Combine and the comparisons in Same
		// and JumpHosts.Reference see one spelling of the root.
		Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		// Without a recycler every deletion falls through to an outright delete.
		_recycle = recycle ?? (_ => false);
		ReadOnly = readOnly;
	}

	/// <summary>The folder of connections that this library contains.</summary>
	public string Root { get; }

	/// <summary>Whether the library's folder exists on disk.</summary>
	public bool Exists => Directory.Exists(Root);

	/// <summary>Whether the library is read-only; any operation that changes anything throws instead.</summary>
	public bool ReadOnly { get; }

	/// <summary>Says whether a connection is in use somewhere else, so it is left alone.</summary>
	public Func<string, bool>? InUse { get; set; }

	/// <summary>
	/// No InUse callback means nothing is ever treated as in use.
	/// </summary>
	private bool IsInUse(string path) => InUse?.Invoke(path) == true;

	/// <summary>Raised by <see cref="Reload"/> whenever the library's contents change.</summary>
	public event Action? Changed;

	/// <summary>Raised for every operation that fails or is refused, with everything known about it.</summary>
	public event Action<LibraryProblem>? Problem;

	/// <summary>All the connections in the library, sorted by name with the folder breaking a tie.</summary>
	public IReadOnlyList<Connection> Connections { get; private set; } = [];

	/// <summary>Every folder below the root, each a folder path, sorted.</summary>
	public IReadOnlyList<string> Folders { get; private set; } = [];

	/// <summary>
	/// Reads the folder of connections from disk. Files that are not connections
	/// are left alone, and a file that cannot be read is still listed, because it
	/// may still be opened by whatever it was made for.
	/// </summary>
	public void Reload()
	{
		var connections = new List<Connection>();
		var folders = new List<string>();

		Scan(Root, "", connections, folders);

		// The natural order: "Router 2" before "Router 10", lower case with upper.
		folders.Sort(NaturalComparer.Instance);
		// Ties on name fall back to the folder, so two connections called "Web" in "Clients" and
		// "Lab" always come out in the same order between reloads.
		connections.Sort((a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name) is 0
			? NaturalComparer.Instance.Compare(a.Folder, b.Folder)
			: NaturalComparer.Instance.Compare(a.Name, b.Name));

		// The same library, again: its connections and folders are unchanged, so no one
		// connected to it is told anything happened and no window is redrawn.
		if (connections.SequenceEqual(Connections) && folders.SequenceEqual(Folders))
		{
			return;
		}

		// Both lists are replaced whole, never edited in place, so a reader holding the old list
		// keeps a consistent copy.
		Connections = connections;
		Folders = folders;
		Changed?.Invoke();
	}

	/// <summary>
	/// Walks depth first; path is the library's "/"-separated folder path for directory, empty at
	/// the root.
	/// </summary>
	private static void Scan(string directory, string path, List<Connection> found, List<string> folders)
	{
		IEnumerable<string> entries;
		try
		{
			// Listed up front so that an error while reading the directory is caught here rather
			// than partway through the loop.
			entries = Directory.EnumerateFileSystemEntries(directory).ToList();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// A folder that cannot be read is passed over; the rest are shown.
			return;
		}

		foreach (var entry in entries)
		{
			var name = Path.GetFileName(entry);
			// Hidden entries are dropped before the directory test, so a hidden folder's whole
			// subtree is skipped too.
			if (IsHidden(entry, name))
			{
				continue;
			}

			if (Directory.Exists(entry))
			{
				var child = FolderPaths.Join(path, name);
				folders.Add(child);
				Scan(entry, child, found, folders);
			}
			else if (ConnectionTypes.FromExtension(Path.GetExtension(name)) is { } type)
			{
				found.Add(Load(entry, path, type));
			}
		}
	}

	/// <summary>Whether the entry should be left out of the library altogether.</summary>
	private static bool IsHidden(string entry, string name)
	{
		if (name.StartsWith('.'))
		{
			return true;
		}

		if (!OperatingSystem.IsWindows())
		{
			return false;
		}

		try
		{
			const FileAttributes mask = FileAttributes.Hidden | FileAttributes.System;
			return (File.GetAttributes(entry) & mask) != 0;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// An entry whose attributes cannot be read is treated as hidden and left out.
			return true;
		}
	}

	/// <summary>Makes a connection from a file whose folder and type are already known.</summary>
	private static Connection Load(string file, string folder, ConnectionType type)
	{
		var name = Path.GetFileNameWithoutExtension(file);
		if (ConnectionTypes.UsesJsonFile(type))
		{
			var ssh = ReadSsh(file);
			return new Connection(file, folder, name, ssh.Host, ssh.User, type);
		}

		var rdp = ReadRdp(file);
		// Every type that does not use a JSON file is read as Remote Desktop; a file that cannot
		// be read gives empty host and user but still appears.
		return new Connection(file, folder, name, rdp.String("full address"), rdp.String("username"), ConnectionType.Rdp);
	}

	private static RdpFile ReadRdp(string file)
	{
		try
		{
			return RdpFile.Read(file);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return new RdpFile();
		}
	}

	private static SshFile ReadSsh(string file)
	{
		try
		{
			return SshFile.Read(file);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return new SshFile();
		}
	}

	/// <summary>Why a connection file cannot be read, or <see langword="null"/> when it can.</summary>
	public static string? ReadError(string path, ConnectionType type)
	{
		return TryRead(path, type, out _, out _, out var error) ? null : error;
	}

	/// <summary>Why this connection in the library cannot be read, or <see langword="null"/> when it can.</summary>
	public string? ReadError(Connection connection) => ReadError(connection.Path, connection.Type);

	/// <summary>
	/// rdp and ssh are always assigned, so a caller gets empty files when reading fails.
	/// </summary>
	private static bool TryRead(string path, ConnectionType type, out RdpFile rdp, out SshFile ssh, out string? error)
	{
		rdp = new RdpFile();
		ssh = new SshFile();
		byte[] bytes;
		try
		{
			bytes = File.ReadAllBytes(path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			error = exception.Message;
			return false;
		}

		if (ConnectionTypes.UsesJsonFile(type))
		{
			return SshFile.TryParse(bytes, out ssh, out error);
		}

		// A Remote Desktop file is never reported as unreadable once its bytes are read.
		rdp = RdpFile.Parse(bytes);
		error = null;
		return true;
	}

	/// <summary>The connection at <paramref name="path"/>, or <see langword="null"/> when there is none.</summary>
	public Connection? Find(string path)
	{
		return Connections.FirstOrDefault(c => PathComparer.Equals(c.Path, path));
	}

	/// <summary>
	/// The connection as its file holds it, including everything that Aeshot does not
	/// know, which is why <see cref="ConnectionSettings"/> exists at all.
	/// </summary>
	public ConnectionSettings Settings(Connection connection)
	{
		return ConnectionTypes.UsesJsonFile(connection.Type)
			? ConnectionSettings.From(connection, ReadSsh(connection.Path))
			: ConnectionSettings.From(connection, ReadRdp(connection.Path));
	}

	/// <summary>Where on disk a folder of connections lives.</summary>
	public string FolderOnDisk(string folder) =>
		folder.Length is 0 ? Root : Path.Combine(Root, folder.Replace('/', Path.DirectorySeparatorChar));

	/// <summary>The folders directly inside <paramref name="parent"/>, sorted.</summary>
	public IReadOnlyList<string> Subfolders(string parent)
	{
		return Folders.Where(f => FolderPaths.Parent(f) == parent).ToList();
	}

	/// <summary>How many connections are inside <paramref name="folder"/>, counting the subfolders too.</summary>
	public int Count(string folder)
	{
		return Connections.Count(c => FolderPaths.IsInside(c.Folder, folder));
	}

	/// <summary>The connections directly inside <paramref name="folder"/>.</summary>
	public IReadOnlyList<Connection> In(string folder)
	{
		return Connections.Where(c => c.Folder == folder).ToList();
	}

	/// <summary>Every user name used by a Remote Desktop connection, plus <paramref name="also"/> when given.</summary>
	public IReadOnlyList<string> Users(string? also = null)
	{
		var names = new HashSet<string>(
			Connections.Where(c => c.Type is ConnectionType.Rdp).Select(c => c.User).Where(u => u.Length > 0),
			StringComparer.Ordinal);
		if (!string.IsNullOrWhiteSpace(also))
		{
			names.Add(also);
		}

		return names.Order(NaturalComparer.Instance).ToList();
	}

	/// <summary>How many connections the user has.</summary>
	public int ConnectionCount(string user)
	{
		return Connections.Count(c => c.Type is ConnectionType.Rdp && c.User == user);
	}

	/// <summary>The connections whose name, computer, user name or folder contain the text.</summary>
	public IReadOnlyList<Connection> Search(string text)
	{
		var query = text.Trim();
		if (query.Length is 0)
		{
			return Connections;
		}

		// Current culture and no case, so "router" finds "Router 2".
		bool Find(string s) => s.Contains(query, StringComparison.CurrentCultureIgnoreCase);
		return Connections.Where(c => Find(c.Name) || Find(c.Host) || Find(c.User) || Find(c.Folder)).ToList();
	}

	private void Guard()
	{
		if (ReadOnly)
		{
			throw new InvalidOperationException("This folder of connections is open read-only.");
		}
	}

	private void Report(LibraryProblem problem) => Problem?.Invoke(problem);

	/// <summary>
	/// Full paths, so relative or differently spelled paths to one file count as the same.
	/// </summary>
	private static bool Same(string a, string b) => PathComparer.Equals(Path.GetFullPath(a), Path.GetFullPath(b));

	/// <summary>
	/// Writes a connection, giving it its name and folder from <paramref name="settings"/>
	/// and everything Aeshot does not know from the file it is replacing.
	/// </summary>
	/// <returns>The connection's path, or <see langword="null"/> when nothing was written.</returns>
	public string? Save(ConnectionSettings settings, Connection? original)
	{
		Guard();

		var safeName = FolderPaths.SafeFileName(settings.Name);
		if (safeName.Length is 0)
		{
			// There is no name to write to, so there is nothing to do.
			Report(new(ProblemKind.InvalidName, settings.Name, settings.Folder, ""));
			return null;
		}

		try
		{
			var folderOnDisk = FolderOnDisk(settings.Folder);
			// Keeping the original extension while the type is unchanged leaves a file with an
			// uncommon extension of that type under its own extension.
			var extension = original is not null && original.Type == settings.Type
			                ? Path.GetExtension(original.Path)
			                : ConnectionTypes.Extension(settings.Type);
			var target = Path.Combine(folderOnDisk, safeName + extension);

			// sameFile also covers a rename that changes only case on a case-insensitive system;
			// such a target exists on disk but is the file itself.
			var sameFile = original is not null && Same(original.Path, target);
			if (!sameFile && File.Exists(target))
			{
				Report(new(ProblemKind.AlreadyExists, safeName, settings.Folder, ""));
				return null;
			}

			// A connection in use may be rewritten in place but never renamed or moved.
			if (original is not null && !string.Equals(original.Path, target, StringComparison.Ordinal) &&
			    IsInUse(original.Path))
			{
				Report(new(ProblemKind.InUse, original.Name, original.Folder, ""));
				return null;
			}

			// Changing the name means another file; everything else stays in the same one.
			RdpFile rdp = new();
			SshFile ssh = new();
			// The original is read before anything is written, so settings the library does not
			// know are carried into the new file; with no original, empty files are filled.
			if (original is not null && !TryRead(original.Path, original.Type, out rdp, out ssh, out var readError))
			{
				Report(new(ProblemKind.Unreadable, original.Name, original.Folder, readError ?? ""));
				return null;
			}

			byte[] bytes;
			if (ConnectionTypes.UsesJsonFile(settings.Type))
			{
				settings.ApplyTo(ssh);
				bytes = ssh.ToBytes();
			}
			else
			{
				settings.ApplyTo(rdp);
				bytes = rdp.ToBytes();
			}

			Directory.CreateDirectory(folderOnDisk);
			// A change of case only: the file is moved to the new spelling first, then written if
			// its contents differ.
			if (sameFile && !string.Equals(original!.Path, target, StringComparison.Ordinal))
			{
				File.Move(original.Path, target);
			}

			// Written only when the contents change, so only then is it changed.
			if (!sameFile || !File.Exists(target) || !File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
			{
				AtomicFile.Write(target, bytes);
			}

			// Left behind, it would leave two connections of the same name in the folder.
			if (original is not null && !sameFile && File.Exists(original.Path))
			{
				File.Delete(original.Path);
			}

			// Compared by exact spelling, so a case-only rename also updates jump-host references.
			if (original is not null && !string.Equals(original.Path, target, StringComparison.Ordinal))
			{
				JumpHostMoved(original.Path, target);
			}

			Reload();
			return target;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Report(new(ProblemKind.Failed, "", "", exception.Message));
			// Reloaded after a failure as well, since a move or write may have happened partway.
			Reload();
			return null;
		}
	}

	/// <summary>Creates a connection with a name that is not in use in the folder, beginning with <paramref name="baseName"/>.</summary>
	public string? Create(string folder, ConnectionSettings defaults, string baseName)
	{
		Guard();

		var name = baseName;
		var extension = ConnectionTypes.Extension(defaults.Type);
		// Takes "Name", then "Name 2", "Name 3"; checks both the loaded list and the disk, because
		// the disk may hold a file the list has not seen yet.
		for (var n = 2; In(folder).Any(c =>
			         c.Type == defaults.Type && StringComparer.CurrentCultureIgnoreCase.Equals(c.Name, name)) ||
		     File.Exists(Path.Combine(FolderOnDisk(folder), FolderPaths.SafeFileName(name) + extension));
		     n++)
		{
			name = $"{baseName} {n}";
		}

		return Save(defaults with {Name = name, Folder = folder}, null);
	}

	/// <summary>Writes a copy of the connection, whatever else it is, under a name not in use in its folder.</summary>
	public string? Duplicate(Connection connection)
	{
		Guard();

		var directory = FolderOnDisk(connection.Folder);
		var extension = Path.GetExtension(connection.Path);
		string target;
		// A copy never takes the plain name: the first try is "Name 2".
		var n = 2;
		do
		{
			target = Path.Combine(directory, FolderPaths.SafeFileName($"{connection.Name} {n++}") + extension);
		}
		while (File.Exists(target));

		try
		{
			// File.Copy without overwrite, so a file appearing since the check throws instead of
			// being replaced.
			File.Copy(connection.Path, target);
			Reload();
			return target;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Report(new(ProblemKind.Failed, "", "", exception.Message));
			return null;
		}
	}

	/// <summary>Moves the connections to a folder. One that is in use, or whose destination is taken, is left alone.</summary>
	public void Move(IEnumerable<string> files, string folder)
	{
		Guard();

		var directory = FolderOnDisk(folder);
		// Copied first, so the caller's sequence may come from Connections, which Reload replaces.
		foreach (var file in files.ToList())
		{
			// Only known connection types are moved; a path that is gone is skipped without a
			// report.
			if (ConnectionTypes.FromExtension(Path.GetExtension(file)) is not {} || !File.Exists(file))
			{
				continue;
			}

			var folderOnDisk = Path.GetDirectoryName(file);
			if (folderOnDisk is not null && Same(folderOnDisk, directory))
			{
				continue;
			}

			if (IsInUse(file))
			{
				Report(new(ProblemKind.InUse, Path.GetFileNameWithoutExtension(file), folder, ""));
				continue;
			}

			var target = Path.Combine(directory, Path.GetFileName(file));
			if (File.Exists(target))
			{
				// The destination already holds a file of that name.
				Report(new(ProblemKind.AlreadyExists, Path.GetFileNameWithoutExtension(file), folder, ""));
				continue;
			}

			try
			{
				Directory.CreateDirectory(directory);
				File.Move(file, target);
				// Jump-host references are updated only after the move succeeds.
				JumpHostMoved(file, target);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				Report(new(ProblemKind.Failed, "", "", exception.Message));
			}
		}

		Reload();
	}

	/// <summary>Deletes the connections' files.</summary>
	public void Delete(IEnumerable<string> files)
	{
		Guard();

		foreach (var file in files.ToList())
		{
			Remove(file);
		}

		Reload();
	}

	/// <summary>Removes a file, or a folder with the files in it.</summary>
	private void Remove(string path)
	{
		bool done;
		try
		{
			// A recycler that throws is treated as having failed, and the item is deleted
			// outright.
			done = _recycle(path);
		}
		catch (Exception)
		{
			done = false;
		}

		// The recycler's success is believed only when the item is really gone from disk.
		if (done && !File.Exists(path) && !Directory.Exists(path))
		{
			return;
		}

		try
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
			else if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Report(new(ProblemKind.Failed, "", "", exception.Message));
		}
	}

	/// <summary>Adds an empty, named folder, returning its path, or <see langword="null"/> when the name is unusable or taken.</summary>
	public string? AddFolder(string name, string parent = "")
	{
		Guard();

		var safe = FolderPaths.SafeFileName(name);
		if (safe.Length is 0)
		{
			return null;
		}

		var path = FolderPaths.Join(parent, safe);
		var folderOnDisk = FolderOnDisk(path);
		if (Directory.Exists(folderOnDisk))
		{
			Report(new(ProblemKind.FolderExists, safe, "", ""));
			return null;
		}

		try
		{
			Directory.CreateDirectory(folderOnDisk);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Report(new(ProblemKind.Failed, "", "", exception.Message));
			return null;
		}

		Reload();
		return path;
	}

	/// <summary>Creates a folder with a name not in use inside <paramref name="parent"/>, beginning with <paramref name="baseName"/>.</summary>
	public string? CreateFolder(string parent, string baseName)
	{
		Guard();

		var taken = Subfolders(parent).Select(FolderPaths.Name)
			.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
		var name = baseName;
		for (var n = 2; taken.Contains(name) || Directory.Exists(FolderOnDisk(FolderPaths.Join(parent, name))); n++)
		{
			name = $"{baseName} {n}";
		}

		return AddFolder(name, parent);
	}

	/// <summary>Renames a folder, moving it and every connection inside it. Returns the new path, or <see langword="null"/> when it could not be renamed.</summary>
	public string? RenameFolder(string folder, string newName)
	{
		Guard();

		var safeName = FolderPaths.SafeFileName(newName);
		// A name that differs only in case is not equal here, so a case change still renames.
		if (safeName.Length is 0 || safeName == FolderPaths.Name(folder))
		{
			return null;
		}

		var target = FolderPaths.Join(FolderPaths.Parent(folder), safeName);
		var from = FolderOnDisk(folder);
		var to = FolderOnDisk(target);

		// Only the case differs on a file system that does not treat them as different,
		// so it is renamed through another name rather than to itself.
		var sameFolder = Same(from, to);
		if (!sameFolder && Directory.Exists(to))
		{
			Report(new(ProblemKind.FolderExists, safeName, "", ""));
			return null;
		}

		if (Connections.Any(c => FolderPaths.IsInside(c.Folder, folder) && IsInUse(c.Path)))
		{
			Report(new(ProblemKind.FolderInUse, FolderPaths.Name(folder), "", ""));
			return null;
		}

		try
		{
			if (sameFolder)
			{
				// Through a differently named directory it becomes the name given,
				// instead of staying the name it has.
				var temporary = from + "." + Guid.NewGuid().ToString("N")[..8];
				Directory.Move(from, temporary);
				Directory.Move(temporary, to);
			}
			else
			{
				Directory.Move(from, to);
			}

			// Every connection that jumps through anything in the folder still does.
			RewriteJumpHosts(JumpHosts.Reference(Root, from), JumpHosts.Reference(Root, to), folder: true);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Report(new(ProblemKind.Failed, "", "", exception.Message));
			return null;
		}

		Reload();
		return target;
	}

	/// <summary>Deletes a folder, but only when it holds no connections.</summary>
	public bool DeleteFolder(string folder)
	{
		Guard();

		// The root itself is never deleted.
		if (folder.Length is 0)
		{
			return false;
		}

		if (EmptyOnDisk(folder) is { } problem)
		{
			Report(problem);
			return false;
		}

		Remove(FolderOnDisk(folder));
		Reload();
		return !Directory.Exists(FolderOnDisk(folder));
	}

	/// <summary>Why the folder cannot be deleted, or <see langword="null"/> when it is empty and has nothing in it at all.</summary>
	public LibraryProblem? EmptyOnDisk(string folder)
	{
		var name = FolderPaths.Name(folder);
		if (Count(folder) > 0)
		{
			return new(ProblemKind.FolderNotEmpty, name, "", "");
		}

		var directory = FolderOnDisk(folder);
		try
		{
			// Nothing is skipped and no error is ignored, so hidden and system files count and an
			// unreadable subfolder is reported.
			var all = new EnumerationOptions
			          {
				          RecurseSubdirectories = true,
				          AttributesToSkip = FileAttributes.None,
				          IgnoreInaccessible = false
			          };
			var files = Directory.EnumerateFiles(directory, "*", all).ToList();
			if (files.Count is 0)
			{
				return null;
			}

			// A visible connection file means not empty; only other files, hidden ones included,
			// give FolderHasFiles.
			return files.Any(f => ConnectionTypes.FromExtension(Path.GetExtension(f)) is not null && !IsHidden(f, Path.GetFileName(f)))
				? new(ProblemKind.FolderNotEmpty, name, "", "")
				: new(ProblemKind.FolderHasFiles, name, "", "");
		}
		catch (DirectoryNotFoundException)
		{
			// A folder that is already gone counts as empty.
			return null;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return new(ProblemKind.Failed, name, "", exception.Message);
		}
	}

	private void JumpHostMoved(string from, string to)
	{
		// Only SSH connections serve as jump hosts, so moving any other type has nothing to
		// rewrite.
		if (ConnectionTypes.FromExtension(Path.GetExtension(from)) is not ConnectionType.Ssh)
		{
			return;
		}

		RewriteJumpHosts(JumpHosts.Reference(Root, from), JumpHosts.Reference(Root, to), folder: false);
	}

	private void RewriteJumpHosts(string from, string to, bool folder)
	{
		// A reference beginning with ".." lies outside the root and is left alone.
		if (string.Equals(from, to, StringComparison.Ordinal) || from.StartsWith("..", StringComparison.Ordinal))
		{
			return;
		}

		var connections = new List<Connection>();
		// Scans the disk afresh, since files moved just now are not yet in Connections.
		Scan(Root, "", connections, []);

		foreach (var connection in connections.Where(c => JumpHosts.CanUseJumpHost(c.Type)))
		{
			try
			{
				var bytes = File.ReadAllBytes(connection.Path);
				if (connection.Type is ConnectionType.Rdp)
				{
					var rdp = RdpFile.Parse(bytes);
					var jumpHost = JumpHosts.Moved(rdp.String(JumpHosts.RdpKey), from, to, folder);
					if (jumpHost is null)
					{
						continue;
					}

					rdp.Set(JumpHosts.RdpKey, jumpHost);
					rdp.Write(connection.Path);
				}
				else
				{
					if (!SshFile.TryParse(bytes, out var ssh, out _))
					{
						continue;
					}

					var jumpHost = JumpHosts.Moved(ssh.JumpHost, from, to, folder);
					if (jumpHost is null)
					{
						continue;
					}

					ssh.JumpHost = jumpHost;
					ssh.Write(connection.Path);
				}
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				// A connection that cannot be read or written is left as it is, and said so.
				Report(new(ProblemKind.Failed, "", "", exception.Message));
			}
		}
	}

	/// <summary>Renames a user in every Remote Desktop connection that names it, returning how many were done.</summary>
	public int RenameUser(string oldName, string newName)
	{
		Guard();

		var name = newName.Trim();
		// Trimmed and compared exactly, so only a change of case still renames.
		if (name.Length is 0 || name == oldName)
		{
			return 0;
		}

		var done = 0;
		foreach (var connection in Connections.Where(c => c.Type is ConnectionType.Rdp && c.User == oldName).ToList())
		{
			try
			{
				var rdp = RdpFile.Read(connection.Path);
				rdp.Set("username", name);
				rdp.Write(connection.Path);
				done++;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				Report(new(ProblemKind.Failed, "", "", exception.Message));
			}
		}

		Reload();
		return done;
	}
}
