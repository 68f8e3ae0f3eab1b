using System;
using System.Windows;
using System.Windows.Media;

namespace RemoteConnections.Foundation;

/// <summary>The palette the settings pages draw from; both themes, so that changing it flips the whole panel.</summary>
/// <remarks>
/// Each colour is stored under its own key as a frozen brush, and the common theme keys the pages
/// refer to are pointed at the same brushes.
/// </remarks>
public static class SettingsPalette
{
    public const string Background = "SetBackground";
    public const string Side = "SetSide";
    public const string Surface = "SetSurface";
    public const string Surface2 = "SetSurface2";
    public const string Text = "SetText";
    public const string Text2 = "SetText2";
    public const string Border = "SetBorder";
    public const string Accent = "SetAccent";
    public const string OnAccent = "SetOnAccent";
    public const string Selected = "SetSelected";
    public const string SwitchOff = "SetSwitchOff";

    // (name, light, dark)
    private static readonly (string Key, uint Light, uint Dark)[] Colours =
    [
        ("SetBackground", 0xFFF5F5F7, 0xFF1C1C1E), // page background
        ("SetSide",       0xFFEBEBF0, 0xFF232325), // left list
        ("SetSurface",    0xFFFFFFFF, 0xFF2A2A2C), // nested surface
        ("SetSurface2",   0xFFECECF0, 0xFF38383A), // toggle pill
        ("SetText",       0xFF1D1D1F, 0xFFF5F5F7), // primary text
        ("SetText2",      0xFF5B5B62, 0xFFA8A8AE), // secondary text
        ("SetBorder",     0xFFD8D8DE, 0xFF424245), // hairlines
        ("SetAccent",     0xFF0066D6, 0xFF64B0FF), // accent
        ("SetOnAccent",   0xFFFFFFFF, 0xFF05172B), // text on the accent
        ("SetSelected",   0xFFC5D6EC, 0xFF2D3A48), // the selected row
        ("SetSwitchOff",  0xFFA5A5A9, 0xFF6F6F73), // unchecked switch
    ];

    /// <summary>The app's accent and the text laid on it, for light and dark; AppAccent hands them over.</summary>
    public static (Color Light, Color Dark, Color OnLight, Color OnDark) AppAccent { get; set; } =
        (FromArgb(0xFF0066D6), FromArgb(0xFF64B0FF), FromArgb(0xFFFFFFFF), FromArgb(0xFF05172B));

    /// <summary>The accent as a text colour on plain surfaces, for light and dark.</summary>
    public static (Color Light, Color Dark) AppAccentText { get; set; } = (FromArgb(0xFF0066D6), FromArgb(0xFF64B0FF));

    /// <summary>Which of our keys each theme resource takes.</summary>
    private static readonly (string Theme, string Key)[] Mapped =
    [
        ("TextFillColorPrimaryBrush",           "SetText"),
        ("TextFillColorSecondaryBrush",         "SetText2"),
        ("TextFillColorTertiaryBrush",          "SetText2"),
        ("AccentTextFillColorPrimaryBrush",     "SetAccent"),
        ("AccentFillColorDefaultBrush",         "SetAccent"),
        ("DividerStrokeColorDefaultBrush",      "SetBorder"),
        ("CardBackgroundFillColorDefaultBrush", "SetSurface"),
        ("CardStrokeColorDefaultBrush",         "SetBorder"),
        ("ControlStrokeColorDefaultBrush",      "SetBorder"),
    ];

    /// <summary>The colour a key paints in.</summary>
    public static Color ColourOf(string key, bool dark)
    {
        // Linear search over eleven entries; an unknown key throws rather than painting a default
        // colour.
        foreach (var (k, light, darkValue) in Colours)
            if (k == key) return Pick(k, light, darkValue, dark);
        throw new ArgumentException(key);
    }

    /// <summary>
    /// Writes the palette's brushes into <paramref name="resources"/>, and points the mapped theme
    /// keys at them.
    /// </summary>
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        foreach (var (key, light, darkValue) in Colours)
        {
            // Each call makes new brushes, so swapping the theme replaces resources rather than
            // mutating brushes already in use.
            var brush = new SolidColorBrush(Pick(key, light, darkValue, dark));
            // Frozen brushes cannot change later and can be shared across threads.
            brush.Freeze();
            resources[key] = brush;
        }
        // Runs after the first loop, because each mapped key reads a brush that loop has just
        // written; theme keys share the very same brush objects.
        foreach (var (theme, key) in Mapped)
            resources[theme] = resources[key];
        // Accent text takes its own, more legible colour rather than the fill's.
        var accentText = new SolidColorBrush(dark ? AppAccentText.Dark : AppAccentText.Light);
        accentText.Freeze();
        resources["AccentTextFillColorPrimaryBrush"] = accentText;
    }

    /// <summary>The accent and the text on it come from <see cref="AppAccent"/>; the rest from the table.</summary>
    private static Color Pick(string key, uint light, uint darkValue, bool dark) => key switch
    {
        Accent => dark ? AppAccent.Dark : AppAccent.Light,
        OnAccent => dark ? AppAccent.OnDark : AppAccent.OnLight,
        _ => FromArgb(dark ? darkValue : light),
    };

    /// <summary>
    /// The uint holds alpha, red, green and blue from high byte to low: 0xFF0066D6 gives alpha 255,
    /// red 0, green 102, blue 214.
    /// </summary>
    private static Color FromArgb(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
