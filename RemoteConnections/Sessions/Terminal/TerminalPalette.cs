/*
 * Builds a dark and a light palette once as static instances, and For hands out one of them. Each
 * holds the default colours and a 256-entry table: 16 themed colours parsed from hex, a 6x6x6
 * colour cube, then 24 greys. Resolve reads a cell colour either as packed RGB, when
 * TerminalColors.IsRgb says so, or as a table index.
 */
namespace RemoteConnections.Sessions.Terminal;

using System.Windows.Media;
using RemoteConnections.Core.Terminal;

/// <summary>The terminal's colour theme: default colours and the 256-colour palette.</summary>
internal sealed class TerminalPalette
{
    /// <summary>
    /// Selection is the only colour with alpha: 112 of 255 here, 85 in Light.
    /// </summary>
    private static readonly TerminalPalette Dark = new(
        background: Color.FromRgb(28, 28, 28),
        foreground: Color.FromRgb(216, 216, 216),
        cursor: Color.FromRgb(230, 230, 230),
        selection: Color.FromArgb(112, 13, 143, 158),
        sixteen: ["0C0C0C", "E74856", "16C60C", "C19C00", "3B78FF", "B4009E",
                  "3A96DD", "CCCCCC", "767676", "FF6B77", "4FE04A", "F9F1A5",
                  "6E9BFF", "D670D6", "61D6D6", "F2F2F2"]);

    private static readonly TerminalPalette Light = new(
        background: Color.FromRgb(255, 255, 255),
        foreground: Color.FromRgb(30, 30, 30),
        cursor: Color.FromRgb(48, 48, 48),
        selection: Color.FromArgb(85, 13, 143, 158),
        sixteen: ["383A42", "C8352B", "3E8E3B", "9C7400", "0E62C4", "A626A4",
                  "0985A0", "BDBDBD", "6E7076", "E45649", "50A14F", "C18401",
                  "4078F2", "C577DD", "0997B3", "FAFAFA"]);

    /// <summary>
    /// Filled only in the constructor and never written afterwards, so the shared instances can be
    /// read freely.
    /// </summary>
    private readonly Color[] _colors = new Color[256];

    private TerminalPalette(Color background, Color foreground, Color cursor, Color selection, string[] sixteen)
    {
        Background = background;
        Foreground = foreground;
        Cursor = cursor;
        Selection = selection;

        for (var index = 0; index < 16; index++)
        {
            // Each string is read as RRGGBB hex, e.g. "E74856" gives red 0xE7, green 0x48, blue
            // 0x56; the byte casts keep the low 8 bits of each shift. At least 16 strings are
            // needed.
            var value = int.Parse(sixteen[index], System.Globalization.NumberStyles.HexNumber,
                                  System.Globalization.CultureInfo.InvariantCulture);
            _colors[index] = Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        // 6*6*6 colour cube (16-231), then the grayscale ramp (232-255).
        int[] cube = [0, 95, 135, 175, 215, 255];
        for (var index = 16; index < 232; index++)
        {
            // Splits the offset into base-6 digits for red, green and blue, e.g. index 196 gives
            // 180, so cube[5], cube[0], cube[0] is pure red.
            var value = index - 16;
            _colors[index] = Color.FromRgb(
                (byte)cube[value / 36], (byte)cube[value / 6 % 6], (byte)cube[value % 6]);
        }

        for (var index = 232; index < 256; index++)
        {
            // Steps by 10 from 8, so index 232 is 8 and index 255 is 238.
            var level = (byte)(8 + (index - 232) * 10);
            _colors[index] = Color.FromRgb(level, level, level);
        }
    }

    public Color Background { get; }

    public Color Foreground { get; }

    public Color Cursor { get; }

    public Color Selection { get; }

    /// <summary>The dark or the light theme.</summary>
    public static TerminalPalette For(bool dark) => dark ? Dark : Light;

    /// <summary>A cell colour in a form WPF can draw.</summary>
    public Color Resolve(int color)
    {
        if (TerminalColors.IsRgb(color))
        {
            // Takes the low 24 bits as RR GG BB.
            return Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color);
        }

        // Out-of-range indices are clamped rather than rejected, e.g. -1 gives colour 0 and 300
        // gives 255.
        return _colors[Math.Clamp(color, 0, 255)];
    }
}
