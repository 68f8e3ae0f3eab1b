using System.IO;

namespace RemoteConnections.Core;

/// <summary>Checking a chosen location before anything is kept there.</summary>
public static class Locations
{
	/// <summary>The name of the folder at <paramref name="path"/>, or the whole path when it has no name.</summary>
	public static string DefaultName(string path)
	{
		var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		var name = Path.GetFileName(trimmed);
		// A root like "C:\" has no file name, so the whole path is used.
		return name.Length > 0 ? name : trimmed;
	}

	/// <summary>Whether two folders on disk contain one another, so one cannot be chosen where the other is.</summary>
	public static bool Overlap(string a, string b)
	{
		// A separator is appended so that "/data/lib" is not taken to contain "/data/library";
		// a root such as "C:\" or "/" already ends in one.
		var first = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		var second = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;
		return first.StartsWith(second, comparison) || second.StartsWith(first, comparison);
	}
}
