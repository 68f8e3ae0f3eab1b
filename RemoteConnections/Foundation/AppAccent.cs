using System.Windows;
using System.Windows.Media;

namespace RemoteConnections.Foundation;

/// <summary>
/// The app's accent colour, for the window-chrome accent bar and the Settings
/// palette swatches. A window's accent follows the theme: the dark accent in
/// dark mode, the light one otherwise.
/// </summary>
internal static class AppAccent
{
    /// <summary>Accent for light surfaces.</summary>
    public static readonly Color Light = Color.FromRgb(0x19, 0x7A, 0x86);
    /// <summary>Accent for dark surfaces.</summary>
    public static readonly Color Dark = Color.FromRgb(0x1F, 0x9A, 0xA8);
    /// <summary>Text laid on the light accent.</summary>
    public static readonly Color OnLight = Colors.White;
    /// <summary>Text laid on the dark accent.</summary>
    public static readonly Color OnDark = Color.FromRgb(0x10, 0x10, 0x10);
    /// <summary>The light accent darkened for text on near-white surfaces.</summary>
    public static readonly Color TextLight = Color.FromRgb(0x18, 0x75, 0x81);
    /// <summary>The dark accent lightened for text on near-black surfaces.</summary>
    public static readonly Color TextDark = Color.FromRgb(0x4E, 0xAF, 0xBA);

    /// <summary>Both accent colours and their two on-accent text colours, in the shape
    /// <c>SettingsPalette.AppAccent</c> expects.</summary>
    public static (Color Light, Color Dark, Color OnLight, Color OnDark) Palette
        => (Light, Dark, OnLight, OnDark);

    /// <summary>Both text colours, as <c>SettingsPalette.AppAccentText</c> expects.</summary>
    public static (Color Light, Color Dark) TextPalette
        => (TextLight, TextDark);

    /// <summary>The accent for a surface: <see cref="Dark"/> when <paramref name="dark"/>,
    /// otherwise <see cref="Light"/>.</summary>
    public static Color Of(bool dark) => dark ? Dark : Light;
    /// <summary><see cref="TextLight"/>/<see cref="TextDark"/> by theme, the counterpart of
    /// <see cref="Of"/> for a surface's text colour rather than its fill.</summary>
    public static Color TextOf(bool dark) => dark ? TextDark : TextLight;
    /// <summary>The window-chrome accent for the theme setting followed at the
    /// moment the call runs — see <see cref="AppTheme.IsDark"/>. It does not
    /// move if the setting changes afterwards.</summary>
    public static Color Current => Of(AppTheme.IsDark);

    /// <summary>Hand the palette to Settings.</summary>
    public static void UseInSettings()
    {
        // Settings reads both tuples, so they are handed over before any window or resource is
        // built from them.
        SettingsPalette.AppAccent = Palette;
        SettingsPalette.AppAccentText = TextPalette;
    }

    /// <summary>Installs every accent resource — <c>AppAccentBrush</c>/
    /// <c>AppAccentTextBrush</c>/<c>AppOnAccentBrush</c> plus <c>AccentFillColor*Brush</c>,
    /// <c>AccentTextFillColor*Brush</c>, <c>TextOnAccentFillColor*Brush</c>, the list
    /// selection brushes and <c>SystemAccentColor</c> — for the theme at the moment of
    /// the call. For a theme switched afterwards, see <see cref="Refresh"/>.</summary>
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        // The on-accent colour is the text laid on an accent fill, unlike the text colour, which
        // is an accent-tinted text on plain surfaces.
        Color accent = Of(dark);
        Color text = TextOf(dark);
        Color on = dark ? OnDark : OnLight;

        // Each key gets a frozen brush. Frozen brushes are read-only, so the few that are shared
        // between keys can't be changed through one of them.
        resources["AppAccentBrush"] = Frozen(accent);
        resources["AppAccentTextBrush"] = Frozen(text);
        resources["AppOnAccentBrush"] = Frozen(on);

        resources["AccentFillColorDefaultBrush"] = Frozen(accent);
        resources["AccentFillColorSecondaryBrush"]
            = Frozen(Color.FromArgb(0xE6, accent.R, accent.G, accent.B));   // 90%
        resources["AccentFillColorTertiaryBrush"]
            = Frozen(Color.FromArgb(0xCC, accent.R, accent.G, accent.B));   // 80%
        resources["AccentTextFillColorPrimaryBrush"] = Frozen(text);
        resources["AccentTextFillColorSecondaryBrush"] = Frozen(text);
        resources["AccentTextFillColorTertiaryBrush"] = Frozen(text);

        resources["TextOnAccentFillColorPrimaryBrush"] = Frozen(on);
        resources["TextOnAccentFillColorSecondaryBrush"]
            = Frozen(Color.FromArgb(0xB3, on.R, on.G, on.B));               // 70%
        resources["TextOnAccentFillColorSelectedTextBrush"] = Frozen(on);

        // List selection: the accent at a low alpha, a little stronger under the
        // pointer and when pressed.
        SolidColorBrush selected = Frozen(Color.FromArgb(0x29, accent.R, accent.G, accent.B));
        // Both keys get the same brush, about 16% alpha (0x29 = 41/255).
        foreach (string key in new[] { "ListBoxItemSelectedBackgroundThemeBrush", "ListViewItemBackgroundSelected" })
            resources[key] = selected;
        // Pointer-over is about 24% (0x3D = 61/255), stronger than the 16% selected tint.
        foreach (string key in new[]
        {
            "ListBoxItemSelectedBackgroundPointerOverThemeBrush",
            "ListViewItemBackgroundSelectedPointerOver",
        }) resources[key] = Frozen(Color.FromArgb(0x3D, accent.R, accent.G, accent.B));
        // Pressed is about 20% (0x33 = 51/255), between selected and pointer-over.
        foreach (string key in new[]
        {
            "ListBoxItemSelectedBackgroundPressedThemeBrush",
            "ListViewItemBackgroundSelectedPressed",
        }) resources[key] = Frozen(Color.FromArgb(0x33, accent.R, accent.G, accent.B));

        // Over the tint, the selected item's text takes the theme's text colour.
        resources["ListBoxItemSelectedForegroundThemeBrush"]
            = Frozen(dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0));
        // Fill behind the selected text in the edit boxes.
        resources["AccentFillColorSelectedTextBackgroundBrush"] = Frozen(accent);
        // This key holds a Color rather than a brush, for consumers that build their own brushes
        // from it.
        resources["SystemAccentColor"] = accent;
    }

    /// <summary>Hands the palette to Settings, installs the accent resources for the
    /// current theme, and re-reads the theme on every theme change and whenever a
    /// window loads.</summary>
    public static void Install(System.Windows.Application app)
    {
        UseInSettings();
        // Clearing the last-applied theme makes the Refresh below install the resources even if an
        // earlier Refresh already ran for the same theme.
        s_dark = null;
        Refresh();
        // BeginInvoke queues Refresh on the app's dispatcher, because the application resources
        // may only be changed on that thread, whichever thread raises Changed.
        AppTheme.Changed += () => app.Dispatcher.BeginInvoke(Refresh);
        // Every window that loads re-reads the theme.
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window),
            System.Windows.FrameworkElement.LoadedEvent,
            new RoutedEventHandler((_, _) => Refresh()));
    }

    /// <summary>Re-applies the accent resources to the application's resources, unless
    /// the theme is the one they were last applied for.</summary>
    public static void Refresh()
    {
        Application? app = Application.Current;
        // With no Application there is nothing to apply to. s_dark stays as it was, so a later
        // call still applies.
        if (app == null) return;
        bool dark = AppTheme.IsDark;
        // Every window load and every theme notification lands here. This check keeps them from
        // rebuilding all the brushes when the theme has not moved.
        if (s_dark == dark) return;
        s_dark = dark;
        Apply(app.Resources, dark);
    }

    /// <summary>
    /// Null means the resources were never applied, so the first Refresh can't match either theme.
    /// </summary>
    private static bool? s_dark;

    /// <summary>A frozen solid brush of <paramref name="color"/>.</summary>
    private static SolidColorBrush Frozen(Color color)
    {
        SolidColorBrush brush = new(color); brush.Freeze(); return brush;
    }
}
