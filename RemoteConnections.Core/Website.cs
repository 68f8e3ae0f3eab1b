using System.Globalization;

namespace RemoteConnections.Core;

/// <summary>
/// Builds the addresses of the app's pages on belsarel.com for a language. Languages outside the
/// known set fall back to the unlocalized address.
/// </summary>
public static class Website
{
    /// <summary>The pages the app links to.</summary>
    public enum Page { Home, WhatsNew, Support, Help, Manual, Privacy, Download, Contact }

    private static readonly string[] Languages =
    {
        "en", "de", "fr", "es", "it",
        "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant",
    };

    // The app's pages sit under the same "connect" segment as its review form; privacy,
    // contact and coffee are the site's own.
    public static string Url(Page page, CultureInfo culture) => Address(culture, page switch
    {
        Page.Home     => "connect",
        Page.WhatsNew => "connect/whats-new",
        Page.Support  => "connect/support",
        Page.Help     => "connect/help",
        Page.Manual   => "connect/manual",
        Page.Privacy  => "privacy",
        Page.Download => "connect/download",
        Page.Contact  => "contact",
        _ => throw new ArgumentOutOfRangeException(nameof(page)),
    });

    /// <summary>Where the coffee invitation leads.</summary>
    public static string CoffeeUrl(CultureInfo culture) => Address(culture, "coffee");

    private static string Address(CultureInfo culture, string path)
    {
        // The culture or its nearest parent in the list gives the tag, so "de-CH" finds "de" and
        // "zh-TW" finds "zh-Hant"; the walk stops at the invariant culture, whose name is empty.
        string? tag = null;
        for (CultureInfo c = culture; tag is null && c.Name.Length > 0; c = c.Parent)
            tag = Languages.FirstOrDefault(l => string.Equals(l, c.Name, StringComparison.OrdinalIgnoreCase));
        // English and unknown languages use the root path; others become a lowercase segment.
        var locale = tag is null or "en" ? "" : tag.ToLowerInvariant() + "/";
        return $"https://belsarel.com/{locale}{path}";
    }
}
