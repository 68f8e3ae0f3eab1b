namespace RemoteConnections.ScreenSharing;

#pragma warning disable SYSLIB1054 // P/Invoke marshalling, in step with the rest of the shell.

using System.Runtime.InteropServices;
using SysClipboard = System.Windows.Clipboard;

/// <summary>Windows clipboard text, with change tracking that never touches the clipboard.</summary>
internal sealed class WindowsClipboardText : IClipboardText
{
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>Reading the sequence number is safe where opening the clipboard is not: clipboard
    /// managers and other processes can hold it for moments at a time, and any read would fault
    /// while they do.</summary>
    public uint Sequence => GetClipboardSequenceNumber();

    /// <summary>
    /// Null when the clipboard holds no text or another process has it open.
    /// </summary>
    public string GetText()
    {
        try
        {
            return SysClipboard.ContainsText() ? SysClipboard.GetText() : null;
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Callers already treat a failed write as a skipped update, so the exception is swallowed.
    /// </summary>
    public void SetText(string text)
    {
        try
        {
            SysClipboard.SetText(text);
        }
        catch (ExternalException)
        {
            // Missing a turn of the clipboard matters less than faulting the session.
        }
    }
}
