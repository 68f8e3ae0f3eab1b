namespace RemoteConnections.Core.Terminal;

/// <summary>Modifier state of a key chord.</summary>
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Values are bits that combine, e.g. Shift | Control is 5.
    /// </summary>
    None = 0,
    Shift = 1,
    Alt = 2,
    Control = 4,
}
