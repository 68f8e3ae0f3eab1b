namespace RemoteConnections.Core;

/// <summary>
/// Folders inside a library, named by their path from the top of the library with
/// <c>/</c> between the names: <c>"Clients/Contoso"</c>. An empty path is the top.
/// On disk they are folders of the same names.
/// </summary>
public static class FolderPaths
{
	/// <summary>The folder above <paramref name="path"/>, or an empty path for one at the top.</summary>
	public static string Parent(string path)
	{
		// "Clients/Contoso" gives "Clients"; "Clients" gives the top, "".
		var at = path.LastIndexOf('/');
		return at < 0 ? "" : path[..at];
	}

	/// <summary>The last part of a folder path.</summary>
	public static string Name(string path)
	{
		var at = path.LastIndexOf('/');
		return at < 0 ? path : path[(at + 1)..];
	}

	/// <summary>The path of the folder <paramref name="name"/> inside <paramref name="parent"/>.</summary>
	public static string Join(string parent, string name) => parent.Length is 0 ? name : parent + "/" + name;

	/// <summary>How many folders down from the top of a library a folder path is.</summary>
	public static int Depth(string path) => path.Length is 0 ? 0 : path.Count(c => c == '/') + 1;

	/// <summary>Whether a folder is the one named — itself, or somewhere below it.</summary>
	public static bool IsInside(string path, string folder) =>
		folder.Length is 0 || path.Equals(folder, StringComparison.Ordinal) || path.StartsWith(folder + "/", StringComparison.Ordinal);

	/// <summary>A folder path for display, with spaces around each "/".</summary>
	public static string Display(string path) => path.Replace("/", " / ", StringComparison.Ordinal);

	/// <summary>A connection's name turned into a file name, stripped of the characters a file name cannot hold.</summary>
	public static string SafeFileName(string name)
	{
		// Control characters are removed; each unsafe character becomes '-', so "a/b" gives "a-b".
		var safe = new string(name.Where(c => !char.IsControl(c)).Select(c => Unsafe.Contains(c) ? '-' : c).ToArray());

		// Dots and white space at either end are stripped.
		bool Edge(char c) => c is '.' || char.IsWhiteSpace(c);
		var start = 0;
		while (start < safe.Length && Edge(safe[start]))
		{
			start++;
		}

		var end = safe.Length;
		while (end > start && Edge(safe[end - 1]))
		{
			end--;
		}

		// May be empty, for example from "..." or white space alone; callers treat that as no
		// name.
		return safe[start..end];
	}

	private static readonly char[] Unsafe = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];
}
