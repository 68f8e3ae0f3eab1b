namespace RemoteConnections.Vnc;

/// <summary>The pointer shape: four bytes a pixel (blue, green, red, alpha), rows Width * 4 bytes apart, and its hot spot.</summary>
public sealed record VncCursor(byte[] Bgra, int Width, int Height, int HotX, int HotY);
