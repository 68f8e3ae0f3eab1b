/*
 * Turns key presses, typed text and pastes into bytes against a TerminalScreen whose modes are set
 * by feeding it escape sequences, so the same input can be checked under different modes.
 */
using System.Text;
using RemoteConnections.Core.Terminal;

namespace RemoteConnections.Tests.Core;

public class TerminalInputTests
{
    private static string Bytes(string modes, TerminalInput input)
    {
        var screen = new TerminalScreen();
        // The modes string is fed before encoding, so "" means the default modes.
        screen.Feed(modes);
        return Encoding.UTF8.GetString(input.ToBytes(screen));
    }

    [Fact]
    public void KeysFollowTheScreenModes()
    {
        var up = new TerminalInput.Pressed(TerminalKey.Up);
        Assert.Equal("\e[A", Bytes("", up));
        // Once cursor key mode is set, a plain arrow uses the SS3 form. With a modifier, the CSI
        // form with a modifier parameter is sent instead.
        Assert.Equal("\eOA", Bytes("\e[?1h", up));
        Assert.Equal("\e[1;5A", Bytes("\e[?1h", up with { Modifiers = KeyModifiers.Control }));
        Assert.Equal("\e[15;2~", Bytes("", new TerminalInput.Pressed(TerminalKey.F5, KeyModifiers.Shift)));
        Assert.Equal("\eOP", Bytes("", new TerminalInput.Pressed(TerminalKey.F1)));
        Assert.Equal("\r", Bytes("", new TerminalInput.Pressed(TerminalKey.Enter)));
        // Line feed/new line mode makes Enter send a carriage return and a line feed.
        Assert.Equal("\r\n", Bytes("\e[20h", new TerminalInput.Pressed(TerminalKey.Enter)));
        Assert.Equal("\x7f", Bytes("", new TerminalInput.Pressed(TerminalKey.Backspace)));
        Assert.Equal("é", Bytes("\e[?1h", new TerminalInput.Typed("é")));
    }

    [Fact]
    public void PastesAreBracketedAndCounted()
    {
        var paste = TerminalInput.PasteClipboard("ls\r\npwd\n");
        // "ls\r\npwd\n" counts as two lines, and each CRLF or LF becomes a single CR.
        Assert.Equal(2, paste.Lines);
        Assert.Equal("ls\rpwd\r", Bytes("", paste));
        // Bracketed paste mode wraps the same bytes in the start and end markers.
        Assert.Equal("\e[200~ls\rpwd\r\e[201~", Bytes("\e[?2004h", paste));
        // With a limit of 2, the two-line paste asks first and a one-line paste does not.
        Assert.True(TypeInAll<object>.AsksBeforePaste(paste, 2));
        Assert.False(TypeInAll<object>.AsksBeforePaste(TerminalInput.PasteClipboard("ls\n"), 2));
    }

    [Fact]
    public void CtrlAddsAndTakesOutATerminalInListOrder()
    {
        var typing = new TypeInAll<string>();
        typing.TurnOn(["b", "a"]);

        // The sessions list holds "a" twice.
        typing.Toggle("c", ["a", "b", "c", "a"]);
        // The added "c" takes its place in the sessions list's order, and the repeated "a" still
        // appears once. Removing the last terminal turns typing off.
        Assert.Equal(["a", "b", "c"], typing.Included);
        typing.Toggle("b", ["a", "b", "c"]);
        Assert.Equal(["a", "c"], typing.Included);
        typing.Toggle("c", ["a", "b", "c"]);
        Assert.False(typing.IsOn);
    }
}
