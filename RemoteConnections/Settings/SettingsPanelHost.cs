using System;
using System.Windows;
using RemoteConnections.Foundation;
using RemoteConnections.Main;

namespace RemoteConnections.Settings;

/// <summary>
/// Shows Settings where it lives, on the main window, rather than in a window of its own.
/// </summary>
public static class SettingsPanelHost
{
    /// <summary>Opens the list again if it has been closed. Returns null if it cannot be reopened.</summary>
    internal static Func<MainWindow?>? Reopen { get; set; }

    /// <summary>
    /// Opens the main window's Settings, on the page asked for, reopening the list first
    /// when it has been closed.
    /// </summary>
    public static void Show(SettingsSection? section = null, string? user = null)
    {
        var window = MainWindow.Current;
        // A main window that is closing counts as gone, so Settings is never shown on a window
        // about to disappear.
        if (window is null || WindowClosing.IsClosingOrClosed(window))
            window = Reopen?.Invoke();
        // If Reopen is unset or returns null, nothing is shown.
        if (window is null)
            return;
        window.ShowSettings(section, user);
    }
}
