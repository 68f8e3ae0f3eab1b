using System.Windows;

namespace RemoteConnections.Foundation;

/// <summary>Brings windows forward.</summary>
internal static class WindowHelpers
{
    /// <summary>Set by tests only: takes the window instead of putting it on screen.</summary>
    internal static Action<Window>? Presenting { get; set; }

    /// <summary>Shows the window, restores it when minimised and brings it to the front.</summary>
    public static void Present(Window window)
    {
        if (Presenting is { } presenting) { presenting(window); return; }
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        // Topmost on and off again raises a window that Activate alone leaves behind another app's.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
