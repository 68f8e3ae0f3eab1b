using System.Globalization;
using System.Text.RegularExpressions;
using RemoteConnections.Core;

namespace RemoteConnections.Files;

/// <summary>Folder listings: the order they are shown in, and the rows of an "ls -la" (or MS-DOS style) listing read as items.</summary>
public static partial class Listing
{
    // Unix style listing line: type, size (after a device's "major," when there is one), date and
    // name groups.
    [GeneratedRegex(
        @"^([-dlbcps])[-rwxsStTl]{9}\S*\s+\S+\s+\S+\s+\S+\s+(?:\d+,\s*)?(\d+)\s+(\S+\s+\d{1,2}\s+[\d:]{4,5}|\d{4}-\d{2}-\d{2}\s+[\d:]{5,8})\s+(.+)$")]
    private static partial Regex UnixLine();

    // Ms-dos style listing line: date, size or <DIR>, and name groups.
    [GeneratedRegex(
        @"^(\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}\s*[AP]M)\s+(<DIR>|\d+)\s+(.+)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex DosLine();

    /// <summary>Folders first, then the rest, each in the order the names read ("2" before "10").</summary>
    public static IReadOnlyList<RemoteItem> Sort(List<RemoteItem> items)
    {
        items.Sort((a, b) => a.IsFolder != b.IsFolder ? (a.IsFolder ? -1 : 1) : NaturalComparer.Instance.Compare(a.Name, b.Name));
        return items;
    }

    /// <summary>
    /// The entries of a listing, sorted. Lines that are no entry ("total 12") and names that are not
    /// safe (".", "..") are left out; a link's name stops before its " -> target", and the date is
    /// kept as the server wrote it.
    /// </summary>
    public static IReadOnlyList<RemoteItem> Parse(string lsLaOutput)
    {
        List<RemoteItem> items = [];
        foreach (var line in lsLaOutput.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            RemoteItem? item = null;
            if (UnixLine().Match(line) is { Success: true } unix)
            {
                var kind = unix.Groups[1].Value switch { "d" => RemoteKind.Folder, "l" => RemoteKind.Link, _ => RemoteKind.File };
                var name = unix.Groups[4].Value;
                if (kind == RemoteKind.Link && name.IndexOf(" -> ", StringComparison.Ordinal) is > 0 and var arrow)
                {
                    name = name[..arrow];
                }
                item = new(name, kind, kind == RemoteKind.Folder ? 0 : Size(unix.Groups[2].Value), null, unix.Groups[3].Value);
            }
            else if (DosLine().Match(line) is { Success: true } dos)
            {
                var folder = dos.Groups[2].Value.Equals("<DIR>", StringComparison.OrdinalIgnoreCase);
                item = new(dos.Groups[3].Value, folder ? RemoteKind.Folder : RemoteKind.File, folder ? 0 : Size(dos.Groups[2].Value), null, dos.Groups[1].Value);
            }
            if (item is not null && RemoteNames.IsSafe(item.Name))
            {
                items.Add(item);
            }
        }
        return Sort(items);
    }

    private static long Size(string digits) =>
        long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var size) ? size : 0;
}
