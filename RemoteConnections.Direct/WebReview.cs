using System;
using System.Linq;

namespace RemoteConnections.Direct;

/// <summary>
/// Builds the address of the web review form for a page, language and install fragment.
/// Languages outside the known set fall back to the unlocalized address.
/// </summary>
public static class WebReview
{
    private static readonly string[] Languages =
    {
        "en", "de", "fr", "es", "it",
        "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant",
    };

    public const string Page                        = "connect";

    public static Uri Address
    (
        string page,
        string language,
        string install
    )
    {
        // Matching ignores case, so "PT-br" finds "pt-BR"; an unknown or null language yields no
        // tag.
        var tag                                     = Languages.FirstOrDefault
        (
            l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase)
        );
        // English and unknown languages use the root path; others become a lowercase segment, e.g.
        // "zh-Hans" gives "zh-hans/".
        var locale                                  = tag is null or "en" ? "" : tag.ToLowerInvariant() + "/";
        return new Uri($"https://belsarel.com/{locale}{page}/review#install={install}");
    }
}
