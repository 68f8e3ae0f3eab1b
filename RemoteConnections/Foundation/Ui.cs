/*
 * Shared WPF helpers: an icon font with a fallback, an accent colour copied from the 8-bit
 * channels of Core.ServerKinds.Accent, and frozen status brushes. Two outline icons are parsed
 * once from path data, then either drawn as stroked Paths sized to a width or pre-widened into
 * fillable outline geometries. There is also a lazily built glyph Style cached per thread, small
 * factories for text blocks and menu items, and an upward tree walk to a typed ancestor. Brushes
 * and geometries are frozen, so one instance can be shared across elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RemoteConnections.Foundation;

/// <summary>Icons that don't ship in a font, and the styles that use them.</summary>
public static class Ui
{
    /// <summary>
    /// A comma-separated family is a fallback list: glyphs come from the first font that is
    /// installed.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// FromRgb always gives an opaque colour, so only the red, green and blue channels are copied.
    /// </summary>
    public static readonly Color Accent = Color.FromRgb(Core.ServerKinds.Accent.R8,
                                                        Core.ServerKinds.Accent.G8,
                                                        Core.ServerKinds.Accent.B8);
    public static readonly SolidColorBrush AccentBrush = Frozen(Accent);
    public static readonly SolidColorBrush ConnectedBrush = Frozen(Color.FromRgb(46, 160, 67));
    public static readonly SolidColorBrush ConnectingBrush = Frozen(Color.FromRgb(232, 138, 12));

    internal const string FolderPath = "M3,6.5 A2,2 0 0 1 5,4.5 H9.2 A2,2 0 0 1 10.6,5.1 L12,6.5 H19 A2,2 0 0 1 21,8.5 V17.5 A2,2 0 0 1 19,19.5 H5 A2,2 0 0 1 3,17.5 Z M3,9.3 H21";
    internal const string TrayPath = "M3,13 L5.4,5.1 A1.6,1.6 0 0 1 6.9,4 H17.1 A1.6,1.6 0 0 1 18.6,5.1 L21,13 V18 A2,2 0 0 1 19,20 H5 A2,2 0 0 1 3,18 Z M3,13 H8.6 A3.4,3.4 0 0 0 15.4,13 H21 M8.4,8.6 H15.6";
    /// <summary>
    /// The geometry is frozen only when CanFreeze allows it; otherwise it is returned unfrozen.
    /// </summary>
    static readonly Geometry s_folder = FrozenGeometry(FolderPath);
    static readonly Geometry s_tray = FrozenGeometry(TrayPath);

    /// <summary>
    /// These are the stroke shapes at a fixed thickness of 1.8, turned into filled outlines and
    /// frozen. They differ from Folder and Tray, which stroke the raw geometry at a thickness that
    /// scales with size.
    /// </summary>
    public static readonly Geometry FolderOutline = Widened(s_folder, 1.8);
    public static readonly Geometry TrayOutline = Widened(s_tray, 1.8);

    /// <summary>
    /// Each thread builds and caches its own Style, so a Style created on one UI thread is not
    /// handed to elements on another.
    /// </summary>
    [ThreadStatic]
    static Style? s_icon;

    /// <summary>Icon-glyph font + vertical center; Foreground comes from a resource.</summary>
    public static Style IconStyle => s_icon ??= MakeIconStyle();

    /// <summary>
    /// Sealing makes the cached style read-only before it is shared by every glyph on the thread.
    /// </summary>
    static Style MakeIconStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, IconFont));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Seal();
        return style;
    }

    /// <summary>
    /// Only the pen's thickness, joins and caps shape the result; the brush does not matter. Round
    /// joins and caps give the outline rounded corners and ends.
    /// </summary>
    static Geometry Widened(Geometry geometry, double thickness)
    {
        var pen = new Pen(Brushes.Black, thickness)
        { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var outline = geometry.GetWidenedPathGeometry(pen);
        outline.Freeze();
        return outline;
    }

    static Geometry FrozenGeometry(string path)
    {
        var geometry = Geometry.Parse(path);
        if (geometry.CanFreeze) geometry.Freeze();
        return geometry;
    }

    public static Path Folder(double size, Brush brush) => Drawn(s_folder, size, brush);

    public static Path Tray(double size, Brush brush) => Drawn(s_tray, size, brush);

    /// <summary>
    /// Thickness is size/11 with a floor of 1: size 22 gives 2, size 8 gives 1. With
    /// Stretch.Uniform the stroke adds to both dimensions, so the height keeps the bounds' ratio
    /// for the inner part only. For bounds 18 wide and 15 high at size 22, that gives (22 − 2) × 15
    /// / 18 + 2 ≈ 18.67.
    /// </summary>
    static Path Drawn(Geometry geometry, double size, Brush brush)
    {
        var thickness = Math.Max(1, size / 11);
        var box = geometry.Bounds;
        return new Path
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = (size - thickness) * box.Height / box.Width + thickness,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// IconStyle supplies the font and centring. A brush replaces the foreground only when one is
    /// given; otherwise it comes from elsewhere.
    /// </summary>
    public static TextBlock Glyph(string glyph, double size, Brush? brush = null)
    {
        var text = new TextBlock { Text = glyph, Style = IconStyle, FontSize = size };
        if (brush is not null) text.Foreground = brush;
        return text;
    }

    /// <summary>
    /// Long text is cut with an ellipsis rather than wrapped.
    /// </summary>
    public static TextBlock Secondary(string text, double size = 12)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>
    /// InputGestureText only displays the shortcut and binds no key; null shows nothing.
    /// </summary>
    public static MenuItem MenuItem(string title, Action action,
                                    string? gesture = null, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = title,
            InputGestureText = gesture ?? "",
            IsEnabled = enabled,
        };
        item.Click += (_, _) => action();
        return item;
    }

    public static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The nearest ancestor of a type. Visual first — <see cref="LogicalTreeHelper"/>
    /// stops at a <see cref="ContentPresenter"/>, so an element inside a template
    /// (a row's checkbox, a button's label) never reaches anything past its own
    /// template.
    /// </summary>
    public static T? FindParent<T>(DependencyObject? element) where T : DependencyObject
    {
        // VisualTreeHelper only accepts Visual or Visual3D, so content elements such as a Run or
        // Hyperlink step up through the logical tree instead. The start element itself is returned
        // if it is already a T, and the walk returns null when it reaches a root without a match.
        while (element is not null && element is not T)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as T;
    }
}
