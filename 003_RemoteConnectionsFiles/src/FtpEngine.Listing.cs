using System.Text.RegularExpressions;

namespace RemoteConnections.Files;

public sealed partial class FtpEngine
{
    // Unix style listing line: type, name and date groups.
    [GeneratedRegex(
        @"^([-dlbcps])[-rwxsStTl]{9}\S*\s+\S+\s+\S+\s+\S+\s+\d+,\s*\d+\s+(\S+\s+\d{1,2}\s+[\d:]{4,5}|\d{4}-\d{2}-\d{2}\s+[\d:]{5,8})\s+(.+)$")]
    private static partial Regex UnixLine();

    // Ms-dos style listing line: date, size or <DIR>, and name groups.
    [GeneratedRegex(
        @"^(\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}\s*[AP]M)\s+(<DIR>|\d+)\s+(.+)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex DosLine();
}
