using System.Windows.Controls;

namespace RemoteConnections.Foundation;

/// <summary>Progress bars that show work of unknown length.</summary>
internal static class Indicators
{
    /// <summary>
    /// Starts or stops the running animation; a stopped bar goes back to the value it holds.
    /// </summary>
    public static void SetIndeterminate(ProgressBar bar, bool on)
    {
        if (bar.IsIndeterminate != on) bar.IsIndeterminate = on;
    }
}
