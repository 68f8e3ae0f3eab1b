using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using RemoteConnections.Resources;

namespace RemoteConnections.Foundation;

/// <summary>Application language. The stored preference picks one of the
/// supported cultures; empty leaves the Windows culture decide.</summary>
public static class AppLanguage
{
    /// <summary>Culture names paired with their own name for the menu.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("pt-BR", "Português (Brasil)"),
        ("ja", "日本語"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ko", "한국어")
    ];

    public static void Apply()
    {
        var culture = Chosen() ?? CultureInfo.CurrentUICulture;
        // Sets the default for threads created later as well as the current one.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        Strings.Culture = culture;
        // OverrideMetadata may only be called once per type, so Apply must run only once, before
        // any element reads its Language.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    public static string Code => Shown(CultureInfo.CurrentUICulture);

    /// <summary>Language actually used: unsupported cultures fall back to English.</summary>
    public static string Shown(CultureInfo culture)
    {
        // Walks up the parents, so "pt-PT" tries "pt-PT" then "pt"; the invariant culture has an
        // empty name and ends the loop.
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            foreach (var (code, _) in Languages)
                if (string.Equals(c.Name, code, StringComparison.OrdinalIgnoreCase)) return code;
        }
        return "en";
    }

    private static CultureInfo? Chosen()
    {
        var code = Preferences.Shared.Language;
        if (string.IsNullOrEmpty(code)) return null;
        // Unknown or malformed stored codes fall back to the Windows culture instead of failing at
        // startup.
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return null; }
    }
}
