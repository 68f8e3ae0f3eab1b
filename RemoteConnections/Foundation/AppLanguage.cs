using System.Globalization;
using WPFFrameworkElement = System.Windows.FrameworkElement;
using System.Windows;
using System.Windows.Markup;

namespace RemoteConnections.Foundation;

/// <summary>The language the app uses: a code stored in the preferences (see
/// <see cref="Preferences.Shared"/>), behind the
/// <see cref="RemoteConnections.Resources.Strings"/> catalog; without one, the
/// machine's own UI culture.</summary>
public static class AppLanguage
{
    /// <summary>The languages offered: code and the language's own name for itself.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Languages =
    [
        ("en", "English"), ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"),
        ("it", "Italiano"), ("pt-BR", "Português (Brasil)"), ("ja", "日本語"),
        ("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"), ("ko", "한국어"), ("el", "Ελληνικά"),
    ];

    /// <summary>Installs the app's language: the stored choice when it names a
    /// known culture (<see cref="Chosen"/>), otherwise the current UI culture —
    /// as the UI culture of every thread, the culture of
    /// <see cref="RemoteConnections.Resources.Strings"/>, and the default
    /// <see cref="WPFFrameworkElement.LanguageProperty"/> of framework elements.
    /// </summary>
    public static void Apply()
    {
        // Without a usable stored code, the culture the thread already has is kept, and it is
        // still written everywhere below.
        CultureInfo culture = Chosen() ?? CultureInfo.CurrentUICulture;

        CultureInfo.DefaultThreadCurrentUICulture = culture;   // every thread this process spawns from here on
        // The calling thread is set explicitly too, so it switches whatever culture it had before.
        CultureInfo.CurrentUICulture = culture;
        // Strings looks up its text in this culture rather than the thread's.
        Resources.Strings.Culture = culture;

        // Without this override, WPF elements default to en-US for formatting bound values.
        // Metadata can be overridden only once per type, so Apply must run only once and before
        // elements are built.
        WPFFrameworkElement.LanguageProperty.OverrideMetadata(typeof(WPFFrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    /// <summary>The <see cref="Languages"/> code currently shown — <see cref="Shown"/>
    /// of the current UI culture.</summary>
    public static string Code => Shown(CultureInfo.CurrentUICulture);

    /// <summary>The <see cref="Languages"/> entry <paramref name="culture"/> shows
    /// in — exactly, else its nearest parent by its own <see cref="CultureInfo.Parent"/>
    /// chain — else "en".</summary>
    public static string Shown(CultureInfo culture)
    {
        // The walk stops at the invariant culture, whose name is empty. For example, "de-AT"
        // reaches "de", "zh-CN" reaches "zh-Hans", and "pt-PT" reaches "pt", which is not listed,
        // so it yields "en".
        for (CultureInfo? c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
            foreach ((string code, _) in Languages)
                if (string.Equals(c.Name, code, StringComparison.OrdinalIgnoreCase)) return code;
        return "en";
    }

    /// <summary>The stored language as a culture — null when there is none or
    /// the code names no culture.</summary>
    private static CultureInfo? Chosen()
    {
        string? code = Preferences.Shared.Language;
        // A null or empty code means no choice was stored.
        if (code is not { Length: > 0 }) return null;
        // Any known culture is accepted, even one not in Languages. "nl" would be applied, though
        // Shown reports "en" for it.
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return null; }
    }
}
