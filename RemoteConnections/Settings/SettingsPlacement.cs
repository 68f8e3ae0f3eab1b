using System.Windows;
using RemoteConnections.Main;

namespace RemoteConnections.Settings;

/// <summary>Where the Settings window opens.</summary>
internal static class SettingsPlacement
{
    /// <summary>
    /// Centres the window over the main window, kept inside the work area; a main window that is
    /// hidden or minimised leaves the window centred on the screen.
    /// </summary>
    public static void Place(Window window, MainWindow main)
    {
        if (!main.IsVisible || main.WindowState == WindowState.Minimized) return;
        Rect area = SystemParameters.WorkArea;
        double width = Math.Min(window.Width, area.Width);
        double height = Math.Min(window.Height, area.Height);
        // A maximised window's Left and Top keep its restored place, so the work area stands in.
        Rect over = main.WindowState == WindowState.Maximized ? area : new Rect(main.Left, main.Top, main.ActualWidth, main.ActualHeight);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Width = width;
        window.Height = height;
        window.Left = Math.Clamp(over.Left + (over.Width - width) / 2, area.Left, area.Right - width);
        window.Top = Math.Clamp(over.Top + (over.Height - height) / 2, area.Top, area.Bottom - height);
    }
}
