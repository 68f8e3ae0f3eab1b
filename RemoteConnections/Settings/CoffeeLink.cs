/*
 * Builds a borderless clickable row with a mug icon and a caption that behaves like a button but
 * is announced to accessibility tools as a hyperlink. Clicking passes the culture-dependent
 * Address to the replaceable Open action, which defaults to Browser.Open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using RemoteConnections.Core;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>The understated coffee invitation, exposed to accessibility as a hyperlink rather than a button.</summary>
internal sealed class CoffeeLink : Button
{
    /// <summary>
    /// Parsed from XAML once per thread and reused, since WPF objects belong to the thread that
    /// created them.
    /// </summary>
    [ThreadStatic] private static ControlTemplate? s_template;
    private readonly TextBlock _text;

    /// <summary>
    /// Keeps the button's invoke behaviour while reporting the Hyperlink control type and class
    /// name.
    /// </summary>
    private sealed class LinkPeer(Button owner) : ButtonAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Hyperlink;

        protected override string GetClassNameCore() => "Hyperlink";
    }

    /// <summary>
    /// Frozen so the one geometry can be shared by every instance on any thread.
    /// </summary>
    private static readonly Geometry Mug = Freeze(Geometry.Parse(
        "M4.5 8h11v6a5 5 0 0 1-5 5h-1a5 5 0 0 1-5-5z M15.5 9.5h1.3a2.4 2.4 0 0 1 0 4.8h-1.6 M10 15.6l-2.1-2a1.25 1.25 0 0 1 2.1-1.4 1.25 1.25 0 0 1 2.1 1.4z"));

    /// <summary>Where the invitation leads, for the current UI culture.</summary>
    public static string Address => Website.CoffeeUrl(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Init-only, so a caller can swap in another action that receives the address in place of
    /// launching a browser.
    /// </summary>
    internal Action<string> Open { get; init; } = Browser.Open;

    public CoffeeLink()
    {
        // The template drops the standard button chrome; the transparent background keeps the
        // whole padded area hit-testable.
        Template = s_template ??= (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "TargetType=\"Button\"><Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter VerticalAlignment=\"Center\" /></Border></ControlTemplate>");
        Cursor = Cursors.Hand;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(0, 2, 0, 2);

        var mug = new Path
        {
            Data = Mug,
            StrokeThickness = 1.7,
            Stretch = Stretch.None,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        mug.SetResourceReference(Shape.StrokeProperty, "AccentTextFillColorPrimaryBrush");
        // The geometry is drawn on a 24 by 24 canvas that the Viewbox scales down to 16 by 16.
        var glyph = new Viewbox
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0),
            Child = new Canvas { Width = 24, Height = 24, Children = { mug } },
        };

        _text = new TextBlock
        {
            Text = Strings.Settings_BuyCoffee,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");

        var content = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        content.Children.Add(glyph);
        content.Children.Add(_text);
        Content = content;
        // The tooltip reads Address once, at construction, while the click handler reads it again
        // on each click.
        ToolTip = Address;
        AutomationProperties.SetName(this, Strings.Settings_BuyCoffee);
        // Underlining on hover imitates a hyperlink.
        MouseEnter += (_, _) => _text.TextDecorations = TextDecorations.Underline;
        MouseLeave += (_, _) => _text.TextDecorations = null;
        Click += (_, _) => Open(Address);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new LinkPeer(this);

    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }
}
