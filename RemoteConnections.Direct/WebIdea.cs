using System;
using System.Linq;

namespace RemoteConnections.Direct;

/// <summary>
/// Builds the address of the web form for a new feature request for an app, language and
/// install fragment. Languages outside the known set fall back to the unlocalized address.
/// </summary>
public static class WebIdea
{
    private static readonly string[] Languages =
    {
        "en", "de", "fr", "es", "it",
        "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant",
    };

    public const string App                         = "remote";

    public static Uri Address
    (
        string app,
        string language,
        string install
    )
    {
        // Matching ignores case; a language outside the list yields no tag and the unlocalized
        // address.
        var tag                                     = Languages.FirstOrDefault
        (
            l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase)
        );
        var locale                                  = tag is null or "en" ? "" : tag.ToLowerInvariant() + "/";
        // Only the app name is escaped; the install value goes into the fragment as given.
        return new Uri($"https://belsarel.com/{locale}ideas/new?app={Uri.EscapeDataString(app)}#install={install}");
    }
}
