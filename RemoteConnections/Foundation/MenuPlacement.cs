using System.Reflection;
using System.Windows;

namespace RemoteConnections.Foundation;

/// <summary>Where menus drop.</summary>
internal static class MenuPlacement
{
    /// <summary>
    /// Windows set for right-handed pen input drops menus to the left of their item; the app drops
    /// them to the right, as a mouse user expects. The setting has no public setter, so the
    /// cached value is changed for this process only.
    /// </summary>
    public static void UseStandardAlignment()
    {
        if (!SystemParameters.MenuDropAlignment) return;
        typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static)
            ?.SetValue(null, false);
    }
}
