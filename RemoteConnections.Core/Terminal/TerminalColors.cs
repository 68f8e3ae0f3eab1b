namespace RemoteConnections.Core.Terminal;

/// <summary>Cell colours: -1 the default, 0-255 the palette, and direct RGB colours that carry a
/// flag above the low 24 bits, so they never collide with the others.</summary>
public static class TerminalColors
{
    private const int RgbFlag = 1 << 24;

    /// <summary>A direct colour, each part clamped to 0-255, as 0x01RRGGBB.</summary>
    public static int Rgb(int red, int green, int blue) =>
        RgbFlag | (Math.Clamp(red, 0, 255) << 16) | (Math.Clamp(green, 0, 255) << 8) | Math.Clamp(blue, 0, 255);

    /// <summary>True for a value made by <see cref="Rgb"/>; the colour is in its low 24 bits.</summary>
    public static bool IsRgb(int color) => (color & ~0xFFFFFF) == RgbFlag;
}
