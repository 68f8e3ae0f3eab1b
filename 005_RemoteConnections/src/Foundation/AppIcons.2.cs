using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace RemoteConnections.Foundation;

public static partial class AppIcons
{
    /// <summary>
    /// WPF compiles resources into the "&lt;assembly&gt;.g" resource set; names inside it are
    /// lowercase, which is why Resource lowercases the name.
    /// </summary>
    private static readonly ResourceManager Resources = new(typeof(AppIcons).Assembly.GetName().Name + ".g",
        typeof(AppIcons).Assembly);

    /// <summary>Logo renditions in pixels, in ascending order: a logo is drawn
    /// from the rendition that covers its pixel width and then scaled down by
    /// WPF, which downsamples a hand-drawn icon cleanly.</summary>
    public static readonly int[] SmallSizes = [16, 20, 24, 28, 32, 36, 40, 48, 56, 60, 64, 72, 80, 96, 120];

    private static readonly Lazy<BitmapSource> LightLogo = new(() => Load("AppIcon.png"));
    private static readonly Lazy<BitmapSource> DarkLogo = new(() => Load("AppIcon-dark.png"));
    /// <summary>
    /// Decoders and the small-logo cache are per thread so each UI thread gets its own objects
    /// without locking.
    /// </summary>
    [ThreadStatic] private static BitmapDecoder? t_lightIcon, t_darkIcon;

    /// <summary>Logos at this width or smaller may use a hand-drawn rendition
    /// from Assets/Small.</summary>
    public const double SmallLogoLimit = 40;
    /// <summary>
    /// Keyed by theme and rendition size, so at most two entries per entry of SmallSizes on each
    /// thread.
    /// </summary>
    [ThreadStatic] private static Dictionary<(bool dark, int pixels), BitmapSource>? t_small;
    private static bool s_taskbarDark;

    /// <summary>Theme-matching logo for the dark or light UI theme.</summary>
    public static ImageSource Logo => AppTheme.IsDark ? DarkLogo.Value : LightLogo.Value;

    /// <summary>Taskbar icon, picked from the Windows taskbar theme.</summary>
    public static ImageSource WindowIcon => IconFile(s_taskbarDark).Frames[0];

    public static void Start()
    {
        // Read once at start so Refresh can tell whether the taskbar theme actually changed.
        s_taskbarDark = IsTaskbarDark;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => ApplyIcon((Window)sender)));
        // UserPreferenceChanged fires on a system thread; the work is marshalled to the dispatcher
        // because it touches windows and images.
        SystemEvents.UserPreferenceChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(Refresh);
    }

    private static bool IsTaskbarDark
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("SystemUsesLightTheme") is 0;
        }
    }

    private static void Refresh()
    {
        // The app theme is re-raised on every preference change, even when the taskbar theme stays
        // the same.
        AppTheme.RaiseChanged();
        bool dark = IsTaskbarDark;
        // Windows and listeners are only touched when the taskbar theme flips.
        if (dark == s_taskbarDark) return;
        s_taskbarDark = dark;
        foreach (Window window in Application.Current.Windows)
            ApplyIcon(window);
        TaskbarThemeChanged?.Invoke();
    }

    /// <summary>Fires on the dispatcher when the taskbar icon needs a new frame.</summary>
    public static event Action? TaskbarThemeChanged;

    /// <summary>An Image bound to the taskbar icon, updating when it changes.</summary>
    public static Image WindowIconImage(double size)
    {
        var image = new Image { Width = size, Height = size, SnapsToDevicePixels = true, UseLayoutRounding = true };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        void Show() => image.Source = Entry(IsTaskbarDark,
            (int)Math.Round(size * VisualTreeHelper.GetDpi(image).DpiScaleX));
        Show();
        image.Loaded += (_, _) =>
        {
            // Shown again on Loaded because the DPI is only known once the image is in a visual
            // tree.
            Show();
            // Subscribing only while loaded keeps the static event from holding unloaded images
            // alive.
            TaskbarThemeChanged += Show;
        };
        image.Unloaded += (_, _) => TaskbarThemeChanged -= Show;
        image.DpiChanged += (_, _) => Show();
        return image;
    }

    private static void ApplyIcon(Window window)
    {
        // Windows without a chrome show no icon, so they are left as they are.
        if (window.WindowStyle != WindowStyle.None)
            window.Icon = WindowIcon;
    }

    public static Image LogoImage(double size)
    {
        // The theme is captured once; this image does not follow later theme changes.
        bool dark = AppTheme.IsDark;
        var image = new Image
        {
            Width = size,
            Height = size,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        void Show() => image.Source = LogoSource(dark, size,
            (int)Math.Round(size * VisualTreeHelper.GetDpi(image).DpiScaleX));
        Show();
        image.Loaded += (_, _) => Show();
        image.DpiChanged += (_, _) => Show();
        return image;
    }

    /// <summary>The image for a logo: from Assets/Small when the requested
    /// width is small.</summary>
    internal static BitmapSource LogoSource(bool dark, double dip, int pixels)
        => dip <= SmallLogoLimit ? Entry(dark, pixels) : dark ? DarkLogo.Value : LightLogo.Value;

    internal static BitmapSource Entry(bool dark, int pixels)
    {
        // Requests larger than every rendition fall back to the largest one, 120.
        int rendition = SmallSizes[^1];
        foreach (int size in SmallSizes)
            if (size >= pixels) { rendition = size; break; }

        t_small ??= [];
        if (!t_small.TryGetValue((dark, rendition), out var source))
            t_small[(dark, rendition)] = source = Load($"Small/{(dark ? "dark" : "light")}/{rendition}.png");
        return source;
    }

    static Stream Resource(string name) =>
        Resources.GetStream("assets/" + name.ToLowerInvariant())
        ?? throw new FileNotFoundException("No resource " + name);

    static BitmapSource Load(string name)
    {
        using var stream = Resource(name);
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // OnLoad decodes the whole image now, so the stream can be disposed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        // Frozen bitmaps can be shared across threads, which the Lazy logos require.
        image.Freeze();
        return image;
    }
}
