using System.Text;
using RemoteConnections.Core.Terminal;

namespace RemoteConnections.Tests.Core;

public class TerminalScreenTests
{
    [Fact]
    public void VtSequencesComeBackThroughTheLines()
    {
        var screen = new TerminalScreen(10, 4);
        var replies = new List<string>();
        screen.Reply += bytes => replies.Add(Encoding.ASCII.GetString(bytes));

        // Colours (8, 256, truecolour), a wide character, then a line that wraps.
        screen.Feed("\e[31mR\e[38;5;200mP\e[38;2;1;2;3mT\e[0m 中\r\n0123456789AB");
        var cells = screen.ScreenLine(0).Cells;
        Assert.Equal((1, 200), (cells[0].Foreground, cells[1].Foreground));
        Assert.True(TerminalColors.IsRgb(cells[2].Foreground));
        Assert.False(TerminalColors.IsRgb(cells[3].Foreground));
        Assert.Equal(0x010203, cells[2].Foreground & 0xFFFFFF);
        Assert.Equal((2, 0), (cells[4].Width, cells[5].Width));
        Assert.Equal("RPT 中", screen.ScreenLine(0).Text(0, 10));
        Assert.True(screen.ScreenLine(1).Wrapped);
        Assert.Equal("0123456789AB", screen.Text(1, 0, 2, 10));

        // A scroll region of rows 2-3: a line feed on its bottom row scrolls only the region.
        screen.Feed("\e[2;3r\e[3;1H\n");
        Assert.Equal("RPT 中\nAB", screen.ScreenText());

        // Cursor position report after a cursor move.
        screen.Feed("\e[r\e[4;5H\e[6n");
        Assert.Equal(["\e[4;5R"], replies);

        // The alternate screen keeps the main one and gives back the cursor.
        screen.Feed("\e[?1049h\e[HALT");
        Assert.Equal("ALT", screen.ScreenText());
        screen.Feed("\e[?1049lx");
        Assert.Equal("RPT 中\nAB\n\n    x", screen.ScreenText());

        // Narrower and shorter: the cut wide glyph goes, the top rows go to scrollback.
        screen.Resize(5, 2);
        Assert.Equal(2, screen.ScrollbackCount);
        Assert.Equal("RPT", screen.Line(0).Text(0, 5));
        Assert.Equal("\n    x", screen.ScreenText());
    }

    [Fact]
    public void HostileInputNeitherThrowsNorGrows()
    {
        var screen = new TerminalScreen(10, 3);
        screen.Feed("\e[99999999999;99999999999H\e[99999b\e[999999@\e[999999L\e[38;5;1;4m\e]0;" + new string('t', 100_000) + "\a");
        screen.Feed(string.Concat(Enumerable.Repeat("line\r\n", TerminalScreen.MaxScrollback + 500)));
        // An emoji split across two reads.
        screen.Feed("\e[H\e[2Jok"u8);
        screen.Feed([0xF0, 0x9F]);
        screen.Feed([0x98, 0x80]);
        Assert.Equal("ok😀", screen.ScreenText());
        Assert.True(screen.ScrollbackCount <= TerminalScreen.MaxScrollback + 200);
        Assert.True(screen.Title.Length <= 4096);
    }
}
