namespace RemoteConnections.Vnc;

/// <summary>
/// The wire numbers of RFB (RFC 6143): the encodings we speak, each one a
/// different way of having the server describe what changed on the screen,
/// and the messages and flags they come in.
/// </summary>
public static class VncProtocol
{
    public const int EncodingRaw = 0;
    public const int EncodingCopyRect = 1;
    public const int EncodingHextile = 5;
    public const int EncodingZlib = 6;
    public const int EncodingZrle = 16;
    /// <summary>
    /// Negative numbers are pseudo-encodings, which announce client capabilities instead of
    /// describing pixel data.
    /// </summary>
    public const int EncodingCursor = -239;
    public const int EncodingDesktopSize = -223;

    // Messages the client sends.
    public const byte SetPixelFormat = 0;
    public const byte SetEncodings = 2;
    public const byte FramebufferUpdateRequest = 3;
    public const byte KeyEvent = 4;
    public const byte PointerEvent = 5;
    public const byte ClientCutText = 6;

    // Messages the server sends.
    public const int ServerFramebufferUpdate = 0;
    public const int ServerSetColourMap = 1;
    public const int ServerBell = 2;
    public const int ServerCutText = 3;

    // Flags of a Hextile tile, and its side.
    public const int HextileRaw = 1;
    public const int HextileBackground = 2;
    public const int HextileForeground = 4;
    public const int HextileSubrects = 8;
    public const int HextileTile = 16;

    /// <summary>The side of a ZRLE tile.</summary>
    public const int ZrleTile = 64;
}
