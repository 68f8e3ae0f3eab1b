using Microsoft.Win32;

namespace RemoteConnections.Foundation;

/// <summary>
/// Whether the app paints dark: the Appearance setting when it forces a theme, otherwise the
/// Windows app theme.
/// </summary>
public static class AppTheme
{
    /// <summary>True for dark, false for light, null to follow Windows.</summary>
    public static bool? Forced { get; set; }

    public static bool IsDark => Forced ?? SystemIsDark;

    /// <summary>Raised after the theme may have moved; listeners re-read <see cref="IsDark"/>.</summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Windows keeps the app theme as AppsUseLightTheme, 0 for dark; a missing or unreadable value
    /// counts as light.
    /// </summary>
    private static bool SystemIsDark
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (Exception) { return false; }
        }
    }
}
