namespace RemoteConnections.Core.Terminal;

using System.Text;



/// <summary>What a host "asks for" in Telnet: "username:", "password:".</summary>
public static class SignInQuestion
{
    /// <summary>Lowercase by convention: the Telnet question is matched ordinally ignoring case (<see cref="Ends"/>).</summary>
    public static readonly IReadOnlyList<string> Endings =
        [ "login:", "username:", "user name:", "user:", "password:", "passcode:", "passphrase:" ];

    /// <param name="line">one line untouched from the output</param>
    public static bool Ends(string line)
    {
        // Trailing spaces after the colon are ignored, so "Password: " still counts; an empty or
        // all-blank line never does.
        var trimmed = line.TrimEnd();
        return trimmed.Length > 0 && Endings.Any(e => trimmed.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The stretch of output as the user read it: escape codes gone.</summary>
    public static string Strip(string printed)
    {
        var clean = new StringBuilder(printed.Length);
        // Control characters other than CR and LF are dropped, and so is DEL, so a bell or
        // backspace cannot hide a prompt's ending.
        for (var i = 0; i < printed.Length; i++)
        {
            var ch = printed[i];
            // A lone ESC as the last character is dropped too: it is below ' ' and never appended.
            if (ch == '\x1b' && i + 1 < printed.Length)                  // escape: CSI, OSC, charset
            {
                // The character after ESC is always consumed, so any other two-character escape,
                // ESC and one letter, disappears whole.
                switch (printed[++i])
                {
                    case '[':                                            // BusyBox clears before its prompt
                        while (i + 1 < printed.Length && (printed[i + 1] is < '@' or > '~')) i++;
                        i++;
                        break;
                    case ']':                                            // window title
                        while (i + 1 < printed.Length && printed[i + 1] != '\x7' &&
                               !(printed[i + 1] == '\x1b' && i + 2 < printed.Length && printed[i + 2] == '\\')) i++;
                        // The title ends at BEL (one more character to skip) or ESC \ (two); if
                        // cut off, i runs past the end and the loop stops.
                        i += printed.Length > i + 1 && printed[i + 1] == '\x7' ? 1 : 2;
                        break;
                    case >= ' ' and <= '/':                              // charset: ESC ( B
                        while (i + 1 < printed.Length && printed[i + 1] is >= ' ' and <= '/') i++;
                        i++;
                        break;
                }
            }
            else if (ch is '\r' or '\n' ||
                     ch >= ' ' && ch != '\x7f')
                clean.Append(ch);
        }
        return clean.ToString();
    }
}
