/*
 * Keeps an .rdp file as an editable list of its non-blank lines, where a setting is the first line
 * that starts with its key and a colon. Parse picks the text decoding from a byte-order mark.
 * String, Int, Has, Set and Remove all share that one lookup, and Write saves UTF-8 text with CRLF
 * endings to a temporary file that then replaces the target. PortForwardList is an order-sensitive
 * list with no mutators, whose edits return new lists.
 */
using System.Globalization;
using System.Text;

namespace RemoteConnections.Core;

/// <summary>
/// Immutable, canonically compared ordered set of port-forward lines.
/// </summary>
public sealed class PortForwardList : IReadOnlyList<PortForward>, IEquatable<PortForwardList>
{
	public static readonly PortForwardList Empty = new([]);

	private readonly PortForward[] _items;

	public PortForwardList(IEnumerable<PortForward> items) => _items = items.ToArray();

	public PortForward this[int index] => _items[index];
	public int Count => _items.Length;

	public IEnumerator<PortForward> GetEnumerator() => ((IEnumerable<PortForward>)_items).GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();

	public PortForwardList With(int index, PortForward forward)
	{
		// Cloning leaves this list unchanged, and only the returned list holds the new entry.
		var items = (PortForward[])_items.Clone();
		items[index] = forward;
		return new PortForwardList(items);
	}

	public PortForwardList Add(PortForward forward) => new([.. _items, forward]);

	public PortForwardList RemoveAt(int index) =>
		new(_items.Where((_, i) => i != index));

	/// <summary>
	/// Lists are equal only when they hold equal entries in the same order, so the same forwards in
	/// another order compare unequal.
	/// </summary>
	public bool Equals(PortForwardList? other) =>
		other is not null && _items.AsSpan().SequenceEqual(other._items);

	public override bool Equals(object? obj) => Equals(obj as PortForwardList);

	public override int GetHashCode()
	{
		var hash = new HashCode();
		foreach (var forward in _items)
		{
			hash.Add(forward);
		}

		return hash.ToHashCode();
	}

	public static bool operator ==(PortForwardList? a, PortForwardList? b) =>
		a is null ? b is null : a.Equals(b);

	public static bool operator !=(PortForwardList? a, PortForwardList? b) => !(a == b);
}

/// <summary>
/// Text of an .rdp file: UTF-16 files are decoded, comments and unknown lines are kept.
/// </summary>
public sealed class RdpFile
{
	private readonly List<string> _lines;

	public RdpFile() => _lines = [];
	private RdpFile(List<string> lines) => _lines = lines;

	public IReadOnlyList<string> Lines => _lines;

	public static RdpFile Read(string path) => Parse(File.ReadAllBytes(path));

	public static RdpFile Parse(byte[] data)
	{
		string text;
		// FF FE selects little-endian UTF-16, FE FF big-endian UTF-16 and EF BB BF UTF-8. The mark
		// bytes are skipped, and data without a mark is read as UTF-8.
		if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
			text = Encoding.Unicode.GetString(data, 2, data.Length - 2);
		else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
			text = Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
		else if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
			text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
		else
			text = Encoding.UTF8.GetString(data);

		// Splitting on both characters turns each CRLF into an empty entry, which the filter drops
		// along with whitespace-only lines, so blank lines are not kept.
		return new RdpFile(text.Split('\r', '\n').Where(line => !string.IsNullOrWhiteSpace(line)).ToList());
	}

	private int IndexOf(string key)
	{
		var prefix = key + ":";
		return _lines.FindIndex(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
	}

	public string String(string key)
	{
		var index = IndexOf(key);
		if (index < 0) return "";
		// At most three parts are taken, so a value keeps its own colons: "full
		// address:s:host:3389" yields "host:3389", and a line with a single colon yields "".
		var parts = _lines[index].Split(':', 3);
		return parts.Length == 3 ? parts[2] : "";
	}

	public bool Has(string key) => IndexOf(key) >= 0;

	public int? Int(string key) =>
		int.TryParse(String(key), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;

	public void Set(string key, string value) => Put(key, key + ":s:" + value);

	public void Set(string key, int value) => Put(key, key + ":i:" + value.ToString(CultureInfo.InvariantCulture));

	private void Put(string key, string line)
	{
		var index = IndexOf(key);
		// The first matching line is replaced in place, which keeps the file's order; when the key
		// is absent the line is appended at the end.
		if (index >= 0) _lines[index] = line;
		else _lines.Add(line);
	}

	public void Remove(string key)
	{
		var index = IndexOf(key);
		if (index >= 0) _lines.RemoveAt(index);
	}

	public RdpFile Copy() => new([.. _lines]);

	public byte[] ToBytes() => new UTF8Encoding(false).GetBytes(string.Join("\r\n", _lines) + "\r\n");

	public void Write(string path) => AtomicFile.Write(path, ToBytes());
}

internal static class AtomicFile
{
	public static void Write(string path, byte[] bytes)
	{
		// The temporary file sits beside the target, under a name made unique by a new GUID. Move
		// replaces the target only after all bytes are written.
		var temp = Path.Combine(Path.GetDirectoryName(path) ?? ".",
			"~" + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			File.WriteAllBytes(temp, bytes);
			File.Move(temp, path, overwrite: true);
		}
		finally
		{
			if (File.Exists(temp)) File.Delete(temp);
		}
	}
}
