namespace RemoteConnections.Core.Terminal;

/// <summary>Recognises the Telnet question that waits to be answered. Telnet cannot say that on the wire: the prompt is plain text like any other.</summary>
public sealed class TelnetSignIn
{
    /// <summary>
    /// Starts true: before any output a fresh session is taken as waiting to sign in.
    /// </summary>
    public bool Asking { get; private set; } = true;
    private long _questionLine = -1;

    public void Printed(string printed, long line, string beforeCursor)
    {
        var text = SignInQuestion.Strip(printed);
        if (text.All(ch => ch is '\n' or '\r' or ' '))
            return;                                 // a keypress echo or the clearing of a prompt, not output
        // The last line on screen is the part of the question not yet entered.
        var last = beforeCursor.TrimEnd();
        // With nothing before the cursor, the last non-blank line of the stripped output stands in
        // for it.
        if (last.Length == 0)
            last = text.Split('\r', '\n').Select(l => l.TrimEnd()).LastOrDefault(l => l.Length > 0) ?? "";

        if (SignInQuestion.Ends(last))
        {
            Asking = true;
            // Remembered so a later repaint of the same line is not read as the command running.
            _questionLine = line;
        }
        else if (Asking && _questionLine >= 0 && line == _questionLine)
            return;                       // the same question again, the first of it already on screen
        else
        {
            Asking = false;                         // the command ran: the waiting is over
            _questionLine = -1;
        }
    }
}
