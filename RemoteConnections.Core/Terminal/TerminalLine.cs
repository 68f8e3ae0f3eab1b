namespace RemoteConnections.Core.Terminal;

/// <summary>One row of cells, on the screen or in scrollback. The screen changes its cells in
/// place.</summary>
public sealed class TerminalLine
{
    public TerminalLine(int columns, int background = -1)
    {
        Cells = new Cell[columns];
        Array.Fill(Cells, Cell.Blank(background));
    }

    public Cell[] Cells { get; private set; }

    /// <summary>The text went on into the next line by autowrap, not by a line break.</summary>
    public bool Wrapped { get; set; }

    public int Length => Cells.Length;

    /// <summary>Nothing shows on it: only blanks on the default background.</summary>
    public bool IsEmpty => Cells.All(c => c.Rune == ' ' && c.Background == -1 && c.Style == CellStyle.None);

    /// <summary>The characters of columns <paramref name="from"/> up to <paramref name="to"/>,
    /// both clamped to the line; right halves of wide glyphs are skipped and trailing blanks
    /// trimmed.</summary>
    public string Text(int from, int to)
    {
        from = Math.Clamp(from, 0, Cells.Length);
        to = Math.Clamp(to, from, Cells.Length);
        var text = new System.Text.StringBuilder(to - from);
        for (int x = from; x < to; x++)
            if (Cells[x].Width > 0) text.Append(char.ConvertFromUtf32(Cells[x].Rune));
        return text.ToString().TrimEnd(' ');
    }

    /// <summary>Blanks columns <paramref name="from"/> up to <paramref name="to"/>, which may lie
    /// past the end.</summary>
    public void Fill(int from, int to, int background)
    {
        from = Math.Max(0, from);
        to = Math.Min(to, Cells.Length);
        for (int x = from; x < to; x++) Cells[x] = Cell.Blank(background);
    }

    /// <summary>Cuts or pads the line to a new width; a wide glyph cut in half is blanked.</summary>
    public void Resize(int columns)
    {
        if (columns == Cells.Length) return;
        var cells = new Cell[columns];
        Array.Fill(cells, Cell.Blank(-1));
        Array.Copy(Cells, cells, Math.Min(columns, Cells.Length));
        if (columns < Cells.Length && cells[columns - 1].Width == 2) cells[columns - 1] = Cell.Blank(cells[columns - 1].Background);
        Cells = cells;
    }
}
