namespace RemoteConnections.Vnc;

/// <summary>
/// The encodings we speak, in their RFC 6143 wire numbers. Each one is a
/// different way of having the server describe what changed on the screen.
/// </summary>
public static class VncEncoding
{
    public const int Raw = 0;
    public const int CopyRect = 1;
    public const int Hextile = 5;
    public const int Zlib = 6;
    public const int Zrle = 16;
    /// <summary>
    /// Negative numbers are pseudo-encodings, which announce client capabilities instead of
    /// describing pixel data.
    /// </summary>
    public const int Cursor = -239;
    public const int DesktopSize = -223;
}
