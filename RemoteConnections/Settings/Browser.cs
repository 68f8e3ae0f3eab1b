using RemoteConnections.Direct;

namespace RemoteConnections.Settings;

/// <summary>Opens web addresses.</summary>
internal static class Browser
{
    /// <summary>Opens the address in the default browser; one that isn't a web address is ignored.</summary>
    public static void Open(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? page))
            ThisPC.Open(page);
    }
}
