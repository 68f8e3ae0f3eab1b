/*
 * Checks how JumpHosts.Resolve turns a jumpHost reference into an ordered list of hops. It also
 * checks the problems Resolve reports: circles, missing files and hops that are not usable SSH
 * connections.
 */
using RemoteConnections.Core;

namespace RemoteConnections.Tests.Core;

public class JumpHostsTests
{
	[Fact]
	public void ResolvesATwoHopChainInTheOrderItConnects()
	{
		using var folder = new LibraryFolder();
		folder.File("Edge/Outer.sshconn", """{ "host": "outer", "user": "a" }""");
		folder.File("Inner.sshconn", """{ "host": "inner", "port": 2222, "jumpHost": "Edge/Outer.sshconn" }""");
		var target = folder.File("Edge/Lab/Target.sshconn", """{ "host": "target", "jumpHost": "Inner.sshconn" }""");

		// jumpHost paths are relative to the library root, not to the target's folder, which is
		// why Inner.sshconn is found from Edge/Lab. LocationRoot derives that root from the
		// target's path and its folder.
		var route = JumpHosts.Resolve(JumpHosts.LocationRoot(target, "Edge/Lab"), target, "Inner.sshconn");

		Assert.Equal([0, 1, 2], new[] { "", "Edge", "Edge/Lab" }.Select(FolderPaths.Depth));
		Assert.Null(route.Problem);
		// Outer is connected to first, then Inner. An omitted port reads as 22 and an omitted user
		// as empty.
		Assert.Equal([("Outer", "outer", 22, "a"), ("Inner", "inner", 2222, "")], route.Hops.Select(h => (h.Name, h.Host, h.Port, h.User)));
	}

	[Fact]
	public void ReportsACircle()
	{
		using var folder = new LibraryFolder();
		folder.File("A.sshconn", """{ "host": "a", "jumpHost": "B.sshconn" }""");
		folder.File("B.sshconn", """{ "host": "b", "jumpHost": "A.sshconn" }""");
		var target = folder.File("Target.sshconn", """{ "host": "target" }""");

		var route = JumpHosts.Resolve(folder.Root, target, "A.sshconn");
		// A loop yields Circle and no hops, whichever connection it starts from.
		Assert.Equal((JumpProblem.Circle, 0), (route.Problem, route.Hops.Count));
		Assert.Equal(JumpProblem.Circle, JumpHosts.Resolve(folder.Root, Path.Combine(folder.Root, "A.sshconn"), "B.sshconn").Problem);
	}

	[Fact]
	public void ReportsAMissingHopByName()
	{
		using var folder = new LibraryFolder();
		folder.File("A.sshconn", """{ "host": "a", "jumpHost": "Lab/Gone.sshconn" }""");
		var target = folder.File("Target.sshconn", """{ "host": "target" }""");

		var route = JumpHosts.Resolve(folder.Root, target, "A.sshconn");

		// The missing hop is named by its folder and its file name without extension, joined by "
		// › ".
		Assert.Equal((JumpProblem.NotFound, "Lab › Gone", 0), (route.Problem, route.Name, route.Hops.Count));
	}

	[Fact]
	public void RefusesHopsThatAreNotUsableSshConnections()
	{
		using var folder = new LibraryFolder();
		folder.File("Bad.sshconn", """{ "host": "-oProxyCommand=x" }""");
		folder.File("Broken.sshconn", "{");
		folder.File("Desk.rdp", "full address:s:desk\r\n");
		var target = folder.File("Target.sshconn", """{ "host": "target" }""");

		Assert.Equal(JumpProblem.NoServer, JumpHosts.Resolve(folder.Root, target, "Bad.sshconn").Problem);
		Assert.Equal(JumpProblem.NotFound, JumpHosts.Resolve(folder.Root, target, "Broken.sshconn").Problem);
		Assert.Equal(JumpProblem.NotFound, JumpHosts.Resolve(folder.Root, target, "Desk.rdp").Problem);
		// Broken JSON, a file that is not .sshconn and a path that leaves the root all count as
		// NotFound, while a blank reference means a direct connection.
		Assert.Equal(JumpProblem.NotFound, JumpHosts.Resolve(folder.Root, target, "../A.sshconn").Problem);
		Assert.True(JumpHosts.Resolve(folder.Root, target, " ").IsDirect);
	}
}
