/*
 * Holds every setting for one remote desktop connection as an immutable record, so a caller sets
 * only what differs from the defaults in an object initializer or derives a variant with a with
 * expression. Text fields start empty, and the desktop starts at 1280 by 800 pixels with both
 * scales at 100. Clipboard sharing and dynamic resolution start on, while full screen and smart
 * sizing start off. The port's default comes from Core.Rdp.RdpAddress.DefaultPort rather than a
 * literal here.
 */
namespace RemoteConnections.Sessions;

/// <summary>
/// Record value equality compares every property, so two option sets are equal only when host,
/// credentials, sizes and every flag all match; a with expression copies the unchanged properties.
/// </summary>
public sealed record RdpOptions
{
    /// <summary>Target host or IP.</summary>
    public string Host { get; init; } = "";

    /// <summary>TCP port; 3389 unless the server moved it.</summary>
    public int Port { get; init; } = Core.Rdp.RdpAddress.DefaultPort;

    /// <summary>Account to sign in as.</summary>
    public string User { get; init; } = "";

    /// <summary>Its password.</summary>
    public string Password { get; init; } = "";

    /// <summary>Desktop width in pixels.</summary>
    public int Width { get; init; } = 1280;

    /// <summary>Desktop height in pixels.</summary>
    public int Height { get; init; } = 800;

    /// <summary>The desktop's scale setting (DesktopScaleFactor); 100 is none.</summary>
    public int DesktopScale { get; init; } = 100;

    /// <summary>The session's device scale (DeviceScaleFactor); 100 is none.</summary>
    public int DeviceScale { get; init; } = 100;

    /// <summary>Rerun the size negotiation on resize (RedirectDynamicDisplayResolution).</summary>
    public bool DynamicResolution { get; init; } = true;

    /// <summary>Fill the whole screen (FullScreen).</summary>
    public bool FullScreen { get; init; }

    /// <summary>Copy and paste between the two ends (share:Clipboard).</summary>
    public bool Clipboard { get; init; } = true;

    /// <summary>Drives exposed to the server as redirected drives (drivestoredirect).</summary>
    public string SharedDrive { get; init; } = "";

    /// <summary>Where audio plays (audiomode).</summary>
    public int Audio { get; init; } = 2;

    /// <summary>Which side Windows key combinations land on (keyboardhookmode).</summary>
    public int KeyboardHook { get; init; } = 2;

    /// <summary>A terminal server gateway's address, or empty for none.</summary>
    public string Gateway { get; init; } = "";

    /// <summary>Scale the picture to the window rather than the window to the picture
    /// (SmartSizing).</summary>
    public bool SmartSizing { get; init; }

    /// <summary>A title for the session's window instead of the host name.</summary>
    public string Title { get; init; } = "";

    /// <summary>How far to go checking the server's identity.</summary>
    public int AuthenticationLevel { get; init; } = 2;
}
