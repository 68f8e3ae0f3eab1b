/*
 * Drives ImportSet from end to end. Each test writes source files into a LibraryFolder and reads
 * them with ImportSet.Read. The Import helper takes the default selection and writes it into the
 * library, and the test then checks the outcome, the library and the fake password store. Encrypt
 * builds the encrypted values that MRemoteNg files hold, so the locked, unlocked and
 * default-password paths run without stored fixtures.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using RemoteConnections.Core;
using RemoteConnections.Core.Import;

namespace RemoteConnections.Tests.Core;

public class ImportTests
{
	/// <summary>
	/// An in-memory password store. Save uses TryAdd, so a second password for the same key is
	/// refused and the first one is kept.
	/// </summary>
	private sealed class Passwords : Dictionary<string, string>, IPasswordStore
	{
		public bool Has(string key) => ContainsKey(key);
		public bool Save(string key, string password) => TryAdd(key, password);
	}

	/// <summary>mRemoteNG's stored form: salt, nonce, then AES-256-GCM ciphertext and tag, keyed by PBKDF2-HMAC-SHA1 of the salt, the salt also the associated data.</summary>
	private static string Encrypt(string text, string password)
	{
		var salt = RandomNumberGenerator.GetBytes(16);
		var nonce = RandomNumberGenerator.GetBytes(16);
		// 1000 iterations is the KdfIterations value the tests write into the files, and 32 bytes
		// gives an AES-256 key.
		var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 1000, HashAlgorithmName.SHA1, 32);
		var gcm = new GcmBlockCipher(new AesEngine());
		// 128 is the tag length in bits, so the output gains 16 bytes of tag after the ciphertext.
		gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, salt));
		var plain = Encoding.UTF8.GetBytes(text);
		var sealedBytes = new byte[gcm.GetOutputSize(plain.Length)];
		// ProcessBytes returns how many bytes it wrote, and DoFinal carries on at that offset with
		// the rest and the tag. For "s3cret" the sealed part is 6 + 16 = 22 bytes; with the salt
		// and nonce that makes 54 bytes, or 72 Base64 characters.
		gcm.DoFinal(sealedBytes, gcm.ProcessBytes(plain, 0, plain.Length, sealedBytes, 0));
		return Convert.ToBase64String([.. salt, .. nonce, .. sealedBytes]);
	}

	private static string MRemoteNg(string attributes, string body) =>
		$"""<?xml version="1.0" encoding="utf-8"?><mrng:Connections xmlns:mrng="http://mremoteng.org" Name="Connections" ConfVersion="2.6" {attributes}>{body}</mrng:Connections>""";

	/// <summary>
	/// {0} is the Box password, which string.Format fills with an encrypted value or leaves empty.
	/// </summary>
	private const string Nodes = """
		<Node Name="Servers" Type="Container" Expanded="true">
		  <Node Name="Web" Type="Connection" Protocol="RDP" Hostname="web.lan" Port="3390" Username="ann" Domain="CORP" />
		  <Node Name="Box" Type="Connection" Protocol="SSH2" Hostname="box.lan" Port="22" Username="root" Password="{0}" />
		  <Node Name="Intranet" Type="Connection" Protocol="HTTPS" Hostname="intra.lan" />
		</Node>
		""";

	/// <summary>Reads the files, takes the default selection and writes it into a fresh library.</summary>
	private static (ImportOutcome Outcome, ConnectionLibrary Library) Import(LibraryFolder folder, ImportSet set, Passwords passwords)
	{
		set.SelectDefaults();
		var outcome = set.Write(folder.Root, "", passwords, new ConnectionSettings(), "New");
		return (outcome, folder.Open());
	}

	[Fact]
	public void ImportsAPlainMRemoteNgFile()
	{
		using var folder = new LibraryFolder();
		var file = folder.File(".in/confCons.xml", MRemoteNg("", string.Format(Nodes, "")));

		var (outcome, library) = Import(folder, ImportSet.Read([file], folder.Root), new Passwords());

		// Only Web and Box count, because the HTTPS node is not imported; the container becomes
		// the folder Servers.
		Assert.Equal(2, outcome.Imported);
		Assert.Equal(["Servers"], library.Folders);
		var web = library.Settings(library.Connections.Single(c => c.Name == "Web"));
		Assert.Equal((ConnectionType.Rdp, "web.lan:3390", @"CORP\ann"), (web.Type, web.Host, web.User));
		Assert.Equal(ConnectionType.Ssh, library.Connections.Single(c => c.Name == "Box").Type);
	}

	[Fact]
	public void OpensAnMRemoteNgFileEncryptedWithAPasswordOnlyWithThatPassword()
	{
		using var folder = new LibraryFolder();
		var nodes = string.Format(Nodes, Encrypt("s3cret", "hunter2"));
		// With full file encryption the whole node list is encrypted, and the passwords inside it
		// are encrypted again, so nothing can be listed until the set is unlocked.
		var file = folder.File(".in/confCons.xml", MRemoteNg(
			$"""EncryptionEngine="AES" BlockCipherMode="GCM" KdfIterations="1000" FullFileEncryption="true" Protected="{Encrypt("ThisIsProtected", "hunter2")}" """,
			Encrypt(nodes, "hunter2")));
		var set = ImportSet.Read([file], folder.Root);

		Assert.True(set.IsLocked && set.HidesConnections);
		// A wrong password fails and leaves no entries visible.
		Assert.False(set.Unlock("hunter3"));
		Assert.Empty(set.Entries);
		Assert.True(set.Unlock("hunter2"));
		var passwords = new Passwords();
		var (outcome, library) = Import(folder, set, passwords);

		Assert.Equal((2, 1), (outcome.Imported, outcome.PasswordsSaved));
		// The decrypted SSH password is saved under the key built from the user and the host.
		Assert.Equal("s3cret", passwords[SshFile.PasswordKey("root", "box.lan")]);
		Assert.Equal(2, library.Connections.Count);
	}

	[Fact]
	public void OpensAnMRemoteNgFileUnderTheDefaultPasswordWithoutAsking()
	{
		using var folder = new LibraryFolder();
		// Here only the password attribute is encrypted, under the password the test name calls
		// the default, so Read decrypts it without Unlock.
		var file = folder.File(".in/confCons.xml", MRemoteNg(
			$"""EncryptionEngine="AES" BlockCipherMode="GCM" KdfIterations="1000" FullFileEncryption="false" Protected="{Encrypt("ThisIsNotProtected", "mR3m")}" """,
			string.Format(Nodes, Encrypt("s3cret", "mR3m"))));

		var set = ImportSet.Read([file], folder.Root);

		Assert.False(set.IsLocked);
		Assert.Equal("s3cret", set.Entries.Single(e => e.Name == "Box").Password);
	}

	[Fact]
	public void ImportsARemoteDesktopManagerExport()
	{
		using var folder = new LibraryFolder();
		var file = folder.File(".in/export.rdm", """
			<?xml version="1.0" encoding="utf-8"?>
			<ArrayOfConnection>
			  <Connection><ConnectionType>Group</ConnectionType><Name>Contoso</Name><Group>Clients\Contoso</Group></Connection>
			  <Connection><ConnectionType>RDPConfigured</ConnectionType><Name>DC</Name><Group>Clients\Contoso</Group><Url>dc.contoso</Url>
			    <RDP><UserName>ann</UserName><Domain>CONTOSO</Domain></RDP></Connection>
			  <Connection><ConnectionType>SSHShell</ConnectionType><Name>Files</Name><Group>Clients</Group>
			    <Terminal><Host>files.contoso:2222</Host><Username>root</Username><Password>pw</Password></Terminal></Connection>
			  <Connection><ConnectionType>FTP</ConnectionType><Name>Drop</Name>
			    <Ftp><Host>ftp.contoso</Host><PassiveMode>false</PassiveMode><Directory>/in</Directory></Ftp></Connection>
			</ArrayOfConnection>
			""");
		var passwords = new Passwords();

		var (outcome, library) = Import(folder, ImportSet.Read([file], folder.Root), passwords);

		// The Group row makes folders but is not a connection itself, so three of the four rows
		// are imported.
		Assert.Equal(3, outcome.Imported);
		// Backslashes in Group become folder separators, and the parent Clients is listed
		// alongside Clients/Contoso.
		Assert.Equal(["Clients", "Clients/Contoso"], library.Folders);
		Assert.Equal((@"CONTOSO\ann", "Clients/Contoso"), library.Connections.Where(c => c.Name == "DC").Select(c => (c.User, c.Folder)).Single());
		var files = library.Settings(library.Connections.Single(c => c.Name == "Files"));
		// A host written with a port is split into the host and the port.
		Assert.Equal(("files.contoso", 2222), (files.Host, files.Port));
		var drop = library.Settings(library.Connections.Single(c => c.Name == "Drop"));
		// Port 21 is filled in when the FTP entry names no port.
		Assert.Equal((ConnectionType.Ftp, 21, false, "/in"), (drop.Type, drop.Port, drop.Passive, drop.RemotePath));
		Assert.Equal("pw", passwords[SshFile.PasswordKey("root", "files.contoso")]);
	}

	[Fact]
	public void ImportsAnRdpFileWithItsOwnSettingsAndNoStoredPassword()
	{
		using var folder = new LibraryFolder();
		var file = folder.File(".in/Desk.rdp", "full address:s:desk.lan\r\nusername:s:ann\r\nsmart sizing:i:1\r\npassword 51:b:00FF\r\n");

		var (outcome, library) = Import(folder, ImportSet.Read([file], folder.Root), new Passwords());

		var desk = RdpFile.Read(Assert.Single(outcome.Files));
		// The password line is dropped from the written file, while the smart sizing line, which
		// the library does not model, is kept.
		Assert.Equal(["full address:s:desk.lan", "username:s:ann", "smart sizing:i:1"], desk.Lines);
		Assert.Equal("ann", library.Connections.Single().User);
	}

	[Fact]
	public void ImportsAnSshConfigWhoseJumpHostsResolve()
	{
		using var folder = new LibraryFolder();
		var home = Path.Combine(folder.Root, ".home");
		// Include pulls in the gate host, and Host * !gate gives every other host User admin. Host
		// web web2 yields two connections, with %h replaced by each name, and the *.old pattern
		// names no host, so it yields no connection.
		var config = folder.File(".home/.ssh/config", """
			Include conf.d/*
			Host * !gate
			  User admin
			Host web web2
			  HostName %h.lab
			  ProxyJump gate
			Host *.old
			  Port 2200
			""");
		folder.File(".home/.ssh/conf.d/gate", """
			Host gate
			  HostName gw.example
			  Port 2222
			  User jump
			  IdentityFile %d/.ssh/id_jump
			""");

		var (outcome, library) = Import(folder, ImportSet.Read([config], home), new Passwords());

		Assert.Equal(3, outcome.Imported);
		var web = library.Connections.Single(c => c.Name == "web");
		Assert.Equal(("web.lab", "admin"), (web.Host, web.User));
		var route = JumpHosts.Resolve(library.Root, web.Path, library.Settings(web).JumpHost);
		var gate = Assert.Single(route.Hops);
		Assert.Equal(("gw.example", 2222, "jump"), (gate.Host, gate.Port, gate.User));
		// The %d in IdentityFile is stored in ~ form, and KeyFileHere expands it against the home
		// folder that was given to Read.
		Assert.Equal("~/.ssh/id_jump", gate.IdentityFile);
		Assert.Equal(Path.Combine(home, ".ssh", "id_jump"), SshFile.KeyFileHere(gate.IdentityFile, home));
	}

	[Fact]
	public void LeavesOutWhatTheLibraryHoldsAndPointsJumpsAtIt()
	{
		using var folder = new LibraryFolder();
		folder.File("Gate.sshconn", """{ "host": "gw.example", "port": 2222, "user": "jump" }""");
		var config = folder.File(".in/config", "Host gate\n  HostName gw.example\n  Port 2222\n  User jump\nHost web\n  ProxyJump gate\n");
		var set = ImportSet.Read([config], folder.Root);
		// The imported gate has the same host, port and user as the existing Gate.sshconn, so it
		// is marked as a duplicate.
		set.MarkDuplicates(ImportSet.Existing([folder.Open()]));

		var (outcome, library) = Import(folder, set, new Passwords());

		Assert.Equal(ImportDuplicate.Existing, set.Entries.Single(e => e.Name == "gate").Duplicate);
		Assert.Equal(1, outcome.Imported);
		// The duplicate is left out, and web's jump host points at the library's existing file
		// instead.
		Assert.Equal("Gate.sshconn", library.Settings(library.Connections.Single(c => c.Name == "web")).JumpHost);
	}

	[Fact]
	public void ReportsFilesItCannotImport()
	{
		using var folder = new LibraryFolder();
		var text = folder.File(".in/notes.txt", "nothing to see");
		var xml = folder.File(".in/other.xml", "<Settings><Item/></Settings>");
		var empty = folder.File(".in/empty.xml", MRemoteNg("", ""));

		var set = ImportSet.Read([text, xml, empty, Path.Combine(folder.Root, "gone.xml")], folder.Root);

		// Problems come in the order the files were passed. A missing path is Unreadable, and an
		// MRemoteNg file with no nodes is Empty rather than unrecognized.
		Assert.Equal([ImportProblemKind.NotRecognized, ImportProblemKind.NotRecognized, ImportProblemKind.Empty, ImportProblemKind.Unreadable],
			set.Problems.Select(p => p.Kind));
	}
}
