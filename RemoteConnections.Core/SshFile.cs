using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RemoteConnections.Core;

/// <summary>
/// JSON file of every connection that is not Remote Desktop (.sshconn, .telnetconn, .vncconn,
/// .sftpconn, .scpconn, .ftpconn): properties it does not know are kept as they are.
/// </summary>
public sealed class SshFile
{
	private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
	// A repeated name fails the parse, not the first read of a property.
	private static readonly JsonDocumentOptions Unique = new() { AllowDuplicateProperties = false };

	private readonly JsonObject _root;

	public SshFile() => _root = [];
	private SshFile(JsonObject root) => _root = root;

	/// <summary>A file that is not valid JSON reads as an empty one, as an unreadable .rdp does.</summary>
	public static SshFile Read(string path) => Parse(File.ReadAllBytes(path));

	public static SshFile Parse(byte[] data) => TryParse(data, out var file, out _) ? file : new SshFile();

	/// <summary>Fails, with the parser's message, unless the bytes hold one JSON object.</summary>
	public static bool TryParse(byte[] data, out SshFile file, out string? error)
	{
		file = new SshFile();
		// A UTF-8 byte-order mark is skipped; the JSON reader refuses it.
		var json = data.AsSpan();
		if (json.StartsWith("\uFEFF"u8)) json = json[3..];
		try
		{
			// Bytes that are no UTF-8 would otherwise fail only when a property is read.
			if (!System.Text.Unicode.Utf8.IsValid(json) || JsonNode.Parse(json, documentOptions: Unique) is not JsonObject root)
			{
				error = "The file does not hold a JSON object.";
				return false;
			}

			file = new SshFile(root);
			error = null;
			return true;
		}
		catch (JsonException exception)
		{
			error = exception.Message;
			return false;
		}
	}

	/// <summary>The key a password is filed under: "user@host", "@host" without a user.</summary>
	public static string PasswordKey(string user, string host) => user + "@" + host;

	/// <summary>A key file under <paramref name="home"/> is stored as "~/…", so it holds on another machine.</summary>
	public static string StoredKeyPath(string path, string home)
	{
		var relative = Path.GetRelativePath(home, path);
		return relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
			? path
			: "~/" + relative.Replace('\\', '/');
	}

	/// <summary>The key file on this machine, "~/…" under <paramref name="home"/>; null when none is set.</summary>
	public static string? KeyFileHere(string identityFile, string home)
	{
		var path = identityFile.Trim();
		if (path.Length == 0) return null;
		return path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith(@"~\", StringComparison.Ordinal)
			? Path.Combine(home, path[2..].Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar))
			: path;
	}

	/// <summary>The names of the properties the file holds.</summary>
	public IReadOnlyCollection<string> Keys => _root.Select(property => property.Key).ToList();

	public string Host { get => String("host"); set => _root["host"] = value; }
	public string User { get => String("user"); set => _root["user"] = value; }
	public string IdentityFile { get => String("identityFile"); set => _root["identityFile"] = value; }
	public string RemotePath { get => String("remotePath"); set => _root["remotePath"] = value; }
	public string JumpHost { get => String("jumpHost"); set => _root["jumpHost"] = value; }
	public bool Legacy { get => Bool("legacy") ?? false; set => _root["legacy"] = value; }
	public bool Tls { get => Bool("tls") ?? false; set => _root["tls"] = value; }

	/// <summary>Absent counts as passive.</summary>
	public bool Passive { get => Bool("passive") ?? true; set => _root["passive"] = value; }

	/// <summary>0 when the file names no usable port.</summary>
	public int Port
	{
		get => Value<int>("port") is var port && PortForward.IsPort(port) ? port : 0;
		set => _root["port"] = value;
	}

	public int PortOr(int fallback) => Port > 0 ? Port : fallback;

	/// <summary>Each forward an object; one of an unknown type is left out, one with missing ports is kept (as 0) for the editor to mark.</summary>
	public PortForwardList Forwards
	{
		get
		{
			if (_root["forwards"] is not JsonArray items) return PortForwardList.Empty;
			var forwards = new List<PortForward>();
			foreach (var item in items.OfType<JsonObject>())
			{
				var forward = new SshFile(item);
				if (PortForward.ParseType(forward.String("type")) is not { } type) continue;
				forwards.Add(new PortForward(type, forward.Value<int>("listenPort"), forward.String("destinationHost"),
					forward.Value<int>("destinationPort"), forward.String("bindAddress")));
			}

			return new PortForwardList(forwards);
		}
		set => _root["forwards"] = new JsonArray(value.Select(forward => (JsonNode)new JsonObject
		{
			["type"] = PortForward.TypeName(forward.Type),
			["listenPort"] = forward.ListenPort,
			["destinationHost"] = forward.DestinationHost,
			["destinationPort"] = forward.DestinationPort,
			["bindAddress"] = forward.BindAddress,
		}).ToArray());
	}

	/// <summary>A property of another kind than asked for reads as absent.</summary>
	private T? Value<T>(string key) =>
		_root[key] is JsonValue value && value.TryGetValue<T>(out var result) ? result : default;

	private string String(string key) => Value<string>(key) ?? "";

	private bool? Bool(string key) => _root[key] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : null;

	/// <summary>Indented UTF-8 without a byte-order mark.</summary>
	public byte[] ToBytes() => Encoding.UTF8.GetBytes(_root.ToJsonString(Indented));

	public void Write(string path) => AtomicFile.Write(path, ToBytes());
}
