/*
 * Exercises ConnectionLibrary over real files. LibraryFolder gives each test a temporary root,
 * writes connection files into it and opens a library on it. The tests cover creating, saving,
 * duplicating, moving, renaming, deleting and searching. They also check that unknown settings
 * survive, unreadable files are left alone, refused operations raise Problem events, and jump host
 * references follow renames.
 */
using System.Text;
using RemoteConnections.Core;

namespace RemoteConnections.Tests.Core;

/// <summary>A temporary folder of connection files, removed afterwards.</summary>
public sealed class LibraryFolder : IDisposable
{
	/// <summary>
	/// A new, uniquely named temporary folder for each instance.
	/// </summary>
	public string Root { get; } = Directory.CreateTempSubdirectory("library").FullName;

	/// <summary>
	/// Reload is what fills Connections; the optional recycle callback is passed through for the
	/// delete test.
	/// </summary>
	public ConnectionLibrary Open(Func<string, bool>? recycle = null)
	{
		var library = new ConnectionLibrary(Root, recycle);
		library.Reload();
		return library;
	}

	public string File(string name, string text)
	{
		var path = Path.Combine(Root, name);
		// Creates any intermediate folders, so names such as "Lab/C.sshconn" work, and returns the
		// full path.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		System.IO.File.WriteAllText(path, text);
		return path;
	}

	public void Dispose() => Directory.Delete(Root, true);
}

public class LibraryTests
{
	private static Connection Named(ConnectionLibrary library, string name) => library.Connections.Single(c => c.Name == name);

	[Fact]
	public void CreatesRdpAndJsonConnectionsAndReadsThemBack()
	{
		using var folder = new LibraryFolder();
		var library = folder.Open();

		library.Create("", new ConnectionSettings { Type = ConnectionType.Rdp, Host = "desk.lan", User = @"CORP\ann" }, "Desk");
		library.Create("", new ConnectionSettings { Type = ConnectionType.Ssh, Host = "box.lan", User = "root", Port = 2222 }, "Box");

		// Connections come back sorted by name, and an RDP connection is written as an .rdp file.
		Assert.Equal(["Box", "Desk"], library.Connections.Select(c => c.Name));
		Assert.True(System.IO.File.Exists(Path.Combine(folder.Root, "Desk.rdp")));
		var ssh = library.Settings(Named(library, "Box"));
		Assert.Equal((ConnectionType.Ssh, "box.lan", "root", 2222), (ssh.Type, ssh.Host, ssh.User, ssh.Port));
		Assert.Equal(@"CORP\ann", library.Settings(Named(library, "Desk")).User);
	}

	[Fact]
	public void SavingAChangeKeepsWhatTheLibraryDoesNotKnow()
	{
		using var folder = new LibraryFolder();
		var rdp = folder.File("Desk.rdp", "full address:s:desk.lan\r\nusername:s:ann\r\nsmart sizing:i:1\r\n");
		var json = folder.File("Box.sshconn", """{ "host": "box.lan", "user": "root", "colour": "teal" }""");
		var library = folder.Open();

		// Saving through with keeps the lines and fields the settings do not model: smart sizing
		// in the .rdp file and colour in the JSON.
		library.Save(library.Settings(Named(library, "Desk")) with { Host = "desk2.lan" }, Named(library, "Desk"));
		var forwards = new PortForwardList([new(PortForwardType.Local, 8080, "web", 80), new(PortForwardType.Dynamic, 1080)]);
		library.Save(library.Settings(Named(library, "Box")) with { User = "admin", Forwards = forwards }, Named(library, "Box"));

		Assert.Contains("smart sizing:i:1", RdpFile.Read(rdp).Lines);
		Assert.Equal("desk2.lan", Named(library, "Desk").Host);
		Assert.Contains("\"colour\": \"teal\"", System.IO.File.ReadAllText(json));
		Assert.Equal("admin", Named(library, "Box").User);
		Assert.Equal(forwards, library.Settings(Named(library, "Box")).Forwards);
	}

	[Fact]
	public void DuplicatesUnderTheNextFreeName()
	{
		using var folder = new LibraryFolder();
		folder.File("Box.sshconn", """{ "host": "box.lan", "colour": "teal" }""");
		var library = folder.Open();

		var copy = library.Duplicate(Named(library, "Box"));

		// The copy takes the first free numbered name, here "Box 2".
		Assert.Equal(Path.Combine(folder.Root, "Box 2.sshconn"), copy);
		Assert.Equal("box.lan", Named(library, "Box 2").Host);
	}

	[Fact]
	public void MovesIntoAFolderAndRenamesTheFolder()
	{
		using var folder = new LibraryFolder();
		folder.File("Box.sshconn", """{ "host": "box.lan" }""");
		var library = folder.Open();
		var clients = library.CreateFolder("", "Clients")!;

		library.Move([Named(library, "Box").Path], clients);
		Assert.Equal("Clients", Named(library, "Box").Folder);

		// RenameFolder returns the new name, and the connections inside move with the folder.
		Assert.Equal("Customers", library.RenameFolder(clients, "Customers"));
		Assert.Equal(["Customers"], library.Folders);
		Assert.Equal(Path.Combine(folder.Root, "Customers", "Box.sshconn"), Named(library, "Box").Path);
	}

	[Fact]
	public void ALocationOverlapsOneInsideOrAboveIt()
	{
		using var folder = new LibraryFolder();
		var lab = Path.Combine(folder.Root, "Lab");

		// A trailing separator still counts as overlap, a bare name prefix such as Lab and Labs
		// does not, and a drive root overlaps everything on it.
		Assert.True(Locations.Overlap(folder.Root, lab + Path.DirectorySeparatorChar));
		Assert.False(Locations.Overlap(lab, lab + "s"));
		Assert.True(Locations.Overlap(Path.GetPathRoot(lab)!, lab));
	}

	[Fact]
	public void DeletesThroughTheRecycleCallback()
	{
		using var folder = new LibraryFolder();
		var bin = Directory.CreateTempSubdirectory("bin").FullName;
		var path = folder.File("Box.sshconn", """{ "host": "box.lan" }""");
		// The callback moves the file into the bin and returns true.
		var library = folder.Open(item => { System.IO.File.Move(item, Path.Combine(bin, Path.GetFileName(item))); return true; });

		library.Delete([path]);

		Assert.Empty(library.Connections);
		Assert.True(System.IO.File.Exists(Path.Combine(bin, "Box.sshconn")));
		Directory.Delete(bin, true);
	}

	[Fact]
	public void RenamesAUserInEveryRdpConnection()
	{
		using var folder = new LibraryFolder();
		folder.File("A.rdp", "full address:s:a\r\nusername:s:ann\r\n");
		folder.File("B.rdp", "full address:s:b\r\nusername:s:ann\r\n");
		folder.File("C.rdp", "full address:s:c\r\nusername:s:bob\r\n");
		var library = folder.Open();

		// Returns how many connections changed, and Users then lists each user once, sorted.
		Assert.Equal(2, library.RenameUser("ann", "anna"));
		Assert.Equal(["anna", "bob"], library.Users());
	}

	[Fact]
	public void SearchesNameHostUserAndFolder()
	{
		using var folder = new LibraryFolder();
		folder.File("Lab/Router 2.sshconn", """{ "host": "10.0.0.2", "user": "admin" }""");
		folder.File("Desk.rdp", "full address:s:desk.lan\r\nusername:s:ann\r\n");
		var library = folder.Open();

		Assert.Equal(["Router 2"], library.Search("router").Select(c => c.Name));
		Assert.Equal(["Router 2"], library.Search("lab").Select(c => c.Name));
		// Search ignores case and surrounding spaces, and an empty query matches every connection.
		Assert.Equal(["Desk"], library.Search(" ANN ").Select(c => c.Name));
		Assert.Equal(2, library.Search("").Count);
	}

	[Fact]
	public void AnUnreadableJsonFileIsListedButNeverOverwritten()
	{
		using var folder = new LibraryFolder();
		var path = folder.File("Broken.sshconn", "{ not json");
		// A repeated name, and text that is not UTF-8, are unreadable too rather than a crash.
		folder.File("Twice.sshconn", """{ "host": "a", "host": "b" }""");
		System.IO.File.WriteAllText(Path.Combine(folder.Root, "Latin.sshconn"), """{ "host": "José" }""", Encoding.Latin1);
		var library = folder.Open();
		// These files still appear as connections, each with a ReadError.
		Assert.All(["Twice", "Latin"], name => Assert.NotNull(library.ReadError(Named(library, name))));
		var problems = new List<LibraryProblem>();
		library.Problem += problems.Add;

		var broken = Named(library, "Broken");
		Assert.NotNull(library.ReadError(broken));
		// Save returns null for an unreadable file and raises one Unreadable problem, leaving the
		// bytes untouched.
		Assert.Null(library.Save(library.Settings(broken) with { Host = "x" }, broken));

		Assert.Equal(ProblemKind.Unreadable, problems.Single().Kind);
		Assert.Equal("{ not json", System.IO.File.ReadAllText(path));
	}

	[Fact]
	public void RefusesWhatWouldReplaceOrLoseConnections()
	{
		using var folder = new LibraryFolder();
		folder.File("A.sshconn", """{ "host": "a" }""");
		folder.File("B.sshconn", """{ "host": "b" }""");
		folder.File("Lab/C.sshconn", """{ "host": "c" }""");
		var library = folder.Open();
		var problems = new List<ProblemKind>();
		library.Problem += problem => problems.Add(problem.Kind);

		// Each refusal returns null or false and raises a problem, in the order asserted below,
		// and no connection is lost.
		Assert.Null(library.Save(library.Settings(Named(library, "A")) with { Name = "B" }, Named(library, "A")));
		Assert.False(library.DeleteFolder("Lab"));
		// InUse marks C as in use, so the folder that holds it cannot be renamed.
		library.InUse = path => path.EndsWith("C.sshconn");
		Assert.Null(library.RenameFolder("Lab", "Lab 2"));

		Assert.Equal([ProblemKind.AlreadyExists, ProblemKind.FolderNotEmpty, ProblemKind.FolderInUse], problems);
		Assert.Equal(3, library.Connections.Count);
	}

	[Fact]
	public void RenamingAJumpHostRewritesTheConnectionsThatUseIt()
	{
		using var folder = new LibraryFolder();
		folder.File("Lab/Gate.sshconn", """{ "host": "gate" }""");
		var rdp = folder.File("Desk.rdp", $"full address:s:desk\r\n{JumpHosts.RdpKey}:s:Lab/Gate.sshconn\r\n");
		var ssh = folder.File("Box.sshconn", """{ "host": "box", "jumpHost": "Lab/Gate.sshconn" }""");
		var library = folder.Open();

		// Renaming the connection and then its folder rewrites the jumpHost reference in both the
		// .rdp file and the .sshconn file that point at it.
		library.Save(library.Settings(Named(library, "Gate")) with { Name = "Gateway" }, Named(library, "Gate"));
		library.RenameFolder("Lab", "Edge");

		Assert.Equal("Edge/Gateway.sshconn", library.Settings(Named(library, "Desk")).JumpHost);
		Assert.Equal("Edge/Gateway.sshconn", SshFile.Read(ssh).JumpHost);
		// The rewritten JSON keeps its other fields and stays UTF-8.
		Assert.Contains("\"host\": \"box\"", Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(ssh)));
		Assert.True(JumpHosts.Resolve(folder.Root, rdp, "Edge/Gateway.sshconn").Hops is [{ Host: "gate" }]);
	}
}
