namespace RemoteConnections.Core.Terminal;

/// <summary>Keys that need an escape sequence under xterm rules.</summary>
public enum TerminalKey
{
    /// <summary>
    /// Values are implicit from 0, so Up is 0 and Escape is 25; an insertion shifts the later ones.
    /// </summary>
    Up, Down, Left, Right, Home, End, Insert, Delete, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Enter, Backspace, Tab, Escape,
}
