using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace RemoteConnections.Foundation;

/// <summary>
/// The app's logo and window icon, light and dark, read from the assembly's
/// resources.
/// </summary>
public static partial class AppIcons
{
    /// <summary>
    /// WPF compiles Resource items into "&lt;assembly&gt;.g.resources" under lower-cased paths,
    /// which is why Resource lower-cases the name.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        typeof(AppIcons).Assembly.GetName().Name + ".g",
        typeof(AppIcons).Assembly);

    /// <summary>Every glyph width the small-logo PNGs come in.</summary>
    public static readonly int[] SmallSizes =
        { 16, 20, 24, 28, 32, 36, 40, 48, 56, 60, 64, 72, 80, 96, 120 };

    /// <summary>A logo size in DIPs up to which <see cref="LogoImage"/> uses the small
    /// set instead of the single large logo.</summary>
    public const double SmallLogoLimit = 40;

    /// <summary>Maps a logo size in DIPs and its DPI-scaled pixel size to the
    /// source <see cref="LogoImage"/> renders from — the small set's entry for a
    /// small logo, the large logo otherwise.</summary>
    internal static BitmapSource LogoSource(bool dark, double dip, int pixels)
        => dip > SmallLogoLimit ? (dark ? DarkLogo.Value : LightLogo.Value)
                                : Entry(dark, pixels);

    /// <summary>The smallest <see cref="SmallSizes"/> glyph not below
    /// <paramref name="pixels"/> (else the largest), decoded once per thread.</summary>
    internal static BitmapSource Entry(bool dark, int pixels)
    {
        // The fallback covers a request above every size. For example, 50 px picks 56, 130 px
        // falls back to 120, and 0 or a negative size picks 16.
        int size = SmallSizes[^1];
        foreach (int candidate in SmallSizes)
            if (candidate >= pixels) { size = candidate; break; }

        // The cache is thread-static, so each thread builds its own dictionary on first use and
        // decodes its own copy of each glyph.
        Dictionary<(bool Dark, int Size), BitmapSource> bySize = t_small ??= [];
        if (!bySize.TryGetValue((dark, size), out BitmapSource? source))
            bySize[(dark, size)] = source = Load($"Small/{(dark ? "dark" : "light")}/{size}.png");
        return source;
    }

    /// <summary>The large logo for the app's theme.</summary>
    public static ImageSource Logo => AppTheme.IsDark ? DarkLogo.Value : LightLogo.Value;

    /// <summary>The window icon for the taskbar's theme.</summary>
    public static ImageSource WindowIcon => IconFile(s_taskbarDark).Frames[0];

    /// <summary>Call once at program start: gives every window the icon as it
    /// loads, and follows Windows's preference changes.</summary>
    public static void Start()
    {
        // This baseline is read before any handler is attached, so the first preference change has
        // a value to compare against.
        s_taskbarDark = IsTaskbarDark;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => ApplyIcon((Window)sender)));
        // Preference changes are handled on the app's UI thread.
        SystemEvents.UserPreferenceChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(Refresh);
    }

    /// <summary>Whether the taskbar currently shows its dark theme, as Windows
    /// keeps it in the registry.</summary>
    private static bool IsTaskbarDark
    {
        get
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only a stored 0 counts as dark. A missing key or value, or one that is not an int,
            // reads as light.
            return key?.GetValue("SystemUsesLightTheme") is int light && light == 0;
        }
    }

    /// <summary>Raises the app's theme change and, when the taskbar theme has
    /// changed, gives every window its icon again.</summary>
    private static void Refresh()
    {
        // This is raised on every preference change, whether or not the taskbar moved.
        // AppAccent.Refresh ignores raises that leave the theme unchanged.
        AppTheme.RaiseChanged();

        bool darkTaskbar = IsTaskbarDark;
        if (darkTaskbar == s_taskbarDark) return;
        s_taskbarDark = darkTaskbar;
        // Only windows that are open now are updated. Windows that open later get the icon from
        // the Loaded handler.
        foreach (Window window in Application.Current.Windows) ApplyIcon(window);
        TaskbarThemeChanged?.Invoke();
    }

    /// <summary>Raised on a taskbar-theme change.</summary>
    public static event Action? TaskbarThemeChanged;

    /// <summary>An image of the small logo for the taskbar's theme at
    /// <paramref name="size"/>, following DPI changes and, while loaded,
    /// taskbar-theme changes.</summary>
    public static Image WindowIconImage(double size)
    {
        Image image = new() { Width = size, Height = size, SnapsToDevicePixels = true, UseLayoutRounding = true };

        // The registry is read on each refresh. The pixel size rounds size × DPI scale, e.g. 24 at
        // 125% is 30, which picks the 32 glyph.
        void Refresh() => image!.Source = Entry(IsTaskbarDark,
            (int)Math.Round(size * VisualTreeHelper.GetDpi(image!).DpiScaleX));
        Refresh();
        // Refreshing on Loaded catches a theme or DPI change made while the image was out of the
        // tree. The subscription lasts only while the image is loaded, so the static event does
        // not hold it afterwards.
        void Subscribe(object? _, RoutedEventArgs __) { Refresh(); TaskbarThemeChanged += Refresh; }
        void Unsubscribe(object? _, RoutedEventArgs __) => TaskbarThemeChanged -= Refresh;
        image.Loaded += Subscribe;
        image.Unloaded += Unsubscribe;
        image.DpiChanged += (_, _) => Refresh();

        // The glyph is often a little larger than the rendered pixels (32 for 30), so it is scaled
        // down with high quality.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    /// <summary>Gives <paramref name="window"/> the <see cref="WindowIcon"/>, unless
    /// it has no window chrome.</summary>
    private static void ApplyIcon(Window window)
    {
        // Windows without chrome are left without an icon.
        if (window.WindowStyle != WindowStyle.None) window.Icon = WindowIcon;
    }

    /// <summary>An image of the logo for the app's theme at <paramref name="size"/>,
    /// following DPI changes.</summary>
    public static Image LogoImage(double size)
    {
        Image image = new() { Width = size, Height = size, SnapsToDevicePixels = true, UseLayoutRounding = true };
        // The theme is captured once, so this image keeps its logo across later theme changes and
        // follows only DPI changes.
        bool dark = AppTheme.IsDark;
        // For example, 32 DIPs at 150% is 48 px from the small set, while 48 DIPs always uses the
        // large logo.
        void Refresh() => image!.Source = LogoSource(dark, size,
            (int)Math.Round(size * VisualTreeHelper.GetDpi(image!).DpiScaleX));

        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        Refresh();
        // `Loaded` rather than construction: `VisualTreeHelper.GetDpi` — like the
        // `PresentationSource` behind it — needs the control in a presented tree.
        image.Loaded += (_, _) => Refresh();
        image.DpiChanged += (_, _) => Refresh();
        return image;
    }

    /// <summary>
    /// Lazy decodes each logo once for all threads. Load freezes it, so any thread can use it.
    /// </summary>
    private static readonly Lazy<BitmapSource> LightLogo = new(() => Load("AppIcon.png"));
    private static readonly Lazy<BitmapSource> DarkLogo = new(() => Load("AppIcon-dark.png"));

    /// <summary><see cref="SmallSizes"/>' decoded small-logo glyphs, per thread.</summary>
    [ThreadStatic]
    private static Dictionary<(bool Dark, int Size), BitmapSource>? t_small;

    /// <summary>The decoded icon files, per thread like <see cref="t_small"/>.</summary>
    [ThreadStatic]
    private static BitmapDecoder? t_lightIcon, t_darkIcon;

    /// <summary>The light or dark icon file, decoded once per thread; its frames are
    /// the icon's sizes, the first one the window icon.</summary>
    public static BitmapDecoder IconFile(bool dark)
    {
        BitmapDecoder? decoder = dark ? t_darkIcon : t_lightIcon;
        if (decoder is not null) return decoder;
        // OnLoad reads every frame before the stream is disposed, as in Load.
        using Stream stream = Resource(dark ? "AppIcon-dark.ico" : "AppIcon.ico");
        decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (dark) t_darkIcon = decoder; else t_lightIcon = decoder;
        return decoder;
    }

    /// <summary>Decodes the image resource at <paramref name="name"/>, frozen.</summary>
    private static BitmapSource Load(string name)
    {
        using Stream stream = Resource(name);
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        bitmap.StreamSource = stream;
        // Any embedded colour profile is ignored.
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // OnLoad reads the whole stream during EndInit, so the using block can dispose the stream
        // straight after.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // decoded it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Whether the taskbar showed its dark theme at the last read.</summary>
    private static bool s_taskbarDark;

    /// <summary>The resource stream at <paramref name="name"/>, under <c>assets/</c>.</summary>
    private static Stream Resource(string name)
        => Resources.GetStream("assets/" + name.ToLowerInvariant())
            ?? throw new FileNotFoundException("No resource " + name);
}
