namespace RemoteConnections.Core.Terminal;

/// <summary>One character cell of the screen. A default Cell has Width 0, which is the right
/// half of a wide glyph; empty cells are <see cref="Blank"/>.</summary>
public struct Cell
{
    /// <summary>The code point shown; 0 in the right half of a wide glyph.</summary>
    public int Rune;
    /// <summary>-1 for the default colour, 0-255 a palette index, or a <see cref="TerminalColors.Rgb"/> value.</summary>
    public int Foreground;
    public int Background;
    public CellStyle Style;
    /// <summary>Columns taken: 1, 2 for a wide glyph, 0 for its right half.</summary>
    public byte Width;

    /// <summary>An empty cell in the default foreground on the given background.</summary>
    public static Cell Blank(int background) => new() { Rune = ' ', Foreground = -1, Background = background, Width = 1 };
}
