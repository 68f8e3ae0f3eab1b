namespace RemoteConnections.Vnc;

/// <summary>X keysyms the keyboard code cannot take from a fixed table.</summary>
public static class Keysyms
{
    /// <summary>
    /// The keysym that types a character: Latin-1 characters are their own keysym, any other
    /// the Unicode keysym 0x01000000 + the code point. None for control characters, surrogates
    /// and values that are no code point.
    /// </summary>
    public static uint? ForCharacter(int codePoint)
    {
        if (codePoint is < 0x20 or (>= 0x7F and < 0xA0) or (>= 0xD800 and <= 0xDFFF) or > 0x10FFFF) return null;
        return codePoint < 0x100 ? (uint)codePoint : 0x0100_0000u + (uint)codePoint;
    }

    /// <summary>
    /// The Alt key, which a Mac calls Option. Apple's server takes Option as Meta (Alt stands for
    /// Command there); other servers take Alt.
    /// </summary>
    public static uint Option(bool right, bool appleServer)
        => appleServer ? (right ? 0xFFE8u : 0xFFE7u) : (right ? 0xFFEAu : 0xFFE9u);

    /// <summary>
    /// The Windows key, which a Mac calls Command. Apple's server takes Command as Alt; other
    /// servers take Super.
    /// </summary>
    public static uint Command(bool right, bool appleServer)
        => appleServer ? (right ? 0xFFEAu : 0xFFE9u) : (right ? 0xFFECu : 0xFFEBu);
}
