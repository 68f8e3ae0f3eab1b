/*
 * Builds a settings surface as a two-column grid. The left column is a sidebar of section rows,
 * each with a glyph, a caption and an optional attention dot, placed above an app line and an
 * optional link. The right column holds a header (title, per-page tools, close button) over the
 * page content. Selecting a row, by the user or through Select, runs Show, which builds a page's
 * content once, caches it by id and raises SectionChanged. FitSidebar sizes the sidebar column
 * from measured captions and extras, and runs again whenever an attention dot changes. A probe
 * bound to the host's background brush reapplies the light or dark palette, and both Escape and
 * the close button raise CloseRequested.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace RemoteConnections.Foundation;

public sealed class SettingsPanel : Border
{
    /// <summary>
    /// Weight 650 falls between SemiBold (600) and Bold (700); it is used for the page title.
    /// </summary>
    public static readonly FontWeight Heading = FontWeight.FromOpenTypeWeight(650);

    /// <summary>
    /// Each family lists fallbacks in order, and WPF takes the first name that is installed.
    /// </summary>
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI, Global User Interface");
    public static readonly FontFamily TitleFont = new("Segoe UI Variable Display, Segoe UI, Global User Interface");
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    /// <summary>
    /// Lower bound for the sidebar clamp in FitSidebar, and also the column's width before the
    /// first fit.
    /// </summary>
    public const double SidebarWidth = 200;
    public const double NavRowHeight = 32;
    public const double TitleSize = 17;
    public const double PageLeft = 20;
    public const double PageRight = 14;
    /// <summary>
    /// Upper bound for the sidebar clamp; longer captions wrap inside this width instead of
    /// widening the column.
    /// </summary>
    public const double SidebarMaxWidth = 260;
    /// <summary>
    /// Pages are looked up here by Id in Show; the row order in the sidebar follows this list.
    /// </summary>
    private readonly IReadOnlyList<SettingsPage> _pages;
    /// <summary>
    /// Cache of wrapped page content keyed by page id, so showing a page again reuses the same
    /// controls. PageOf reads from it.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _built = [];
    private readonly ListBox _sections;
    private readonly TextBlock _title;
    private readonly ContentControl _tools;
    private readonly ContentControl _page;
    private readonly Button _close;
    /// <summary>
    /// FitSidebar rewrites this column's width; the page column takes the remaining space.
    /// </summary>
    private readonly ColumnDefinition _sideColumn;
    /// <summary>
    /// Both fields are measured by FitSidebar so the sidebar is never narrower than the app line or
    /// the link.
    /// </summary>
    private FrameworkElement? _appLine;
    private FrameworkElement? _link;

    // Follows the host theme's background brush: a dark brush switches the palette to dark.
    private static readonly DependencyProperty ThemeProbeProperty =
        DependencyProperty.Register("ThemeProbe", typeof(object), typeof(SettingsPanel),
            new PropertyMetadata(null, (d, _) => ((SettingsPanel)d).ApplyTheme()));

    /// <summary>
    /// Starts as null, so the first ApplyTheme call always applies a palette, whether light or
    /// dark.
    /// </summary>
    private bool? _dark;

    /// <summary>
    /// Construction order matters: rows, the link and the app line must all exist before the final
    /// FitSidebar call, because that call measures them.
    /// </summary>
    public SettingsPanel(IReadOnlyList<SettingsPage> pages, string closeText, UIElement? sidebarLink,
        ImageSource? appIcon, string appName, string? version)
    {
        // These text settings are inherited by every text element inside the panel unless it sets
        // its own.
        TextElement.SetFontFamily(this, Font);
        TextElement.SetFontSize(this, 15);
        // Resource references are resolved dynamically, so a palette change in Resources recolors
        // the panel without rebuilding it.
        SetResourceReference(BackgroundProperty, "SetBackground");
        SetResourceReference(TextElement.ForegroundProperty, "SetText");
        // A change to this probe runs ApplyTheme through the property callback, so the panel
        // follows a theme switch in the host.
        SetResourceReference(ThemeProbeProperty, "SolidBackgroundFillColorBaseBrush");
        // Called explicitly because there may be no probe change at startup. If the resource is
        // missing, the probe is null and the light palette is used.
        ApplyTheme();
        // The merged styles provide SetNavItem, which every row references through
        // SetResourceReference further down.
        Resources.MergedDictionaries.Add(Styles());
        _sections = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(8, PageRight, 8, 8)
        };
        _title = new TextBlock { FontSize = TitleSize, FontWeight = Heading, FontFamily = TitleFont,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _tools = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0) };
        _page = new ContentControl { Focusable = false };
        _close = new Button { Content = closeText, VerticalAlignment = VerticalAlignment.Center };
        // Temporary width; FitSidebar replaces it at the end of the constructor.
        _sideColumn = new ColumnDefinition { Width = new GridLength(SidebarWidth) };
        _pages = pages;
        var slide = new Grid();                               // sidebar | page
        slide.ColumnDefinitions.Add(_sideColumn);
        slide.ColumnDefinitions.Add(new ColumnDefinition());
        var side = new DockPanel();
        // The brand is docked to the bottom before the link, so it sits lowest, the link sits
        // above it, and the section list fills the rest.
        var brand = new WrapPanel
        {
            Margin = new Thickness(16, 6, 16, 12)
        };
        _appLine = brand;
        if (appIcon is not null)
        {
            brand.Children.Add(new Image { Source = appIcon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        brand.Children.Add(Quiet(appName, 11));
        if (version is not null)
        {
            var ver = Quiet(version, 11);
            ver.Opacity = 0.75;
            ver.Margin = new Thickness(6, 0, 0, 0);
            brand.Children.Add(ver);
        }
        // Screen readers get the name and version as one phrase, even though they are drawn as
        // separate blocks.
        AutomationProperties.SetName(brand, version is { } ? $"{appName} {version}" : appName);
        DockPanel.SetDock(brand, Dock.Bottom);
        side.Children.Add(brand);
        if (sidebarLink is FrameworkElement link)
        {
            // Only controls take the height and padding; any other element just gets the margin.
            if (link is Control linkControl)
            {
                linkControl.MinHeight = 30;
                linkControl.Padding = new Thickness(8, 6, 8, 6);
            }
            link.Margin = new Thickness(8, 0, 8, 0);
            DockPanel.SetDock(link, Dock.Bottom);
            side.Children.Add(link);
            _link = link;                                     // measured for width
        }
        // Each row's DockPanel keeps its children in a fixed order: [0] glyph, [1] dot, [2]
        // caption. FitSidebar, SetAttention, AttentionOf and ShowAttention all index by position,
        // so reordering these children breaks them.
        foreach (var page in pages)
        {
            var item = new DockPanel();
            // A page with its own GlyphFont shows its glyph as SemiBold text at 12; otherwise the
            // glyph comes from the icon font at 16.
            var symbol = new TextBlock
            {
                Text = page.Glyph,
                FontFamily = page.GlyphFont ?? IconFont,
                FontSize = page.GlyphFont is null ? 16 : 12,
                MinWidth = 17,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            if (page.GlyphFont is not null)
            {
                symbol.FontWeight = FontWeights.SemiBold;
            }
            symbol.SetResourceReference(TextBlock.ForegroundProperty, "SetAccent");
            DockPanel.SetDock(symbol, Dock.Left);
            item.Children.Add(symbol);
            // The dot starts collapsed and only takes space once ShowAttention makes it visible.
            var dot = new Ellipse
            {
                Width = AttentionDot,
                Height = AttentionDot,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            dot.SetResourceReference(Shape.FillProperty, "SetAccent");
            DockPanel.SetDock(dot, Dock.Right);
            item.Children.Add(dot);
            // Added last without a dock setting, so the caption fills the space between the glyph
            // and the dot and wraps if it is too long.
            item.Children.Add(new TextBlock
            {
                Text = page.Title,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            // The Tag holds the page id; Select, SetAttention, AttentionOf and the selection
            // handler all find rows by it.
            var row = new ListBoxItem { Content = item, Tag = page.Id };
            row.SetResourceReference(StyleProperty, "SetNavItem");
            AutomationProperties.SetName(row, page.Title);    // custom-drawn row, still announced with its caption
            _sections.Items.Add(row);
            // A page that starts with an attention text shows its dot and tooltip right away.
            if (page.Attention is string warning)
            {
                ShowAttention(row, warning);
            }
        }
        AutomationProperties.SetName(_sections, "Settings sections");
        ScrollViewer.SetHorizontalScrollBarVisibility(_sections, ScrollBarVisibility.Disabled);
        // Clearing the selection, which leaves SelectedItem null, does not match the pattern, so
        // the current page stays shown.
        _sections.SelectionChanged += (_, _) =>
        {
            if (_sections.SelectedItem is ListBoxItem { Tag: string id })
            {
                Show(id);
            }
        };
        side.Children.Add(_sections);
        var sideBorder = new Border { Child = side, BorderThickness = new Thickness(0, 0, 1, 0) };
        sideBorder.SetResourceReference(Border.BackgroundProperty, "SetSide");
        sideBorder.SetResourceReference(Border.BorderBrushProperty, "SetBorder");
        slide.Children.Add(sideBorder);
        // The button only raises the event; the host decides what closing means.
        _close.Click += (_, _) => CloseRequested?.Invoke();
        // The close button is docked right first, so it is rightmost. The tools dock to its left,
        // and the title fills the rest, trimming with an ellipsis.
        var head = new DockPanel
        {
            Margin = new Thickness(PageLeft, 12, PageRight, 8),
            LastChildFill = true,
            MinHeight = 31
        };
        DockPanel.SetDock(_close, Dock.Right);
        head.Children.Add(_close);
        DockPanel.SetDock(_tools, Dock.Right);
        head.Children.Add(_tools);
        head.Children.Add(_title);
        var detail = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        detail.Children.Add(head);
        detail.Children.Add(_page);
        Grid.SetColumn(detail, 1);
        slide.Children.Add(detail);
        Child = slide;
        // KeyDown bubbles up from the focused element. The Handled check lets a child that already
        // used Escape, such as an open list, keep the key.
        KeyDown += (_, e) =>
        {                // Escape closes, unless a multi-line text box has focus
            if (e.Key == Key.Escape && !e.Handled && EscapeCloses(Keyboard.FocusedElement))
            {
                e.Handled = true;
                CloseRequested?.Invoke();
            }
        };
        // The first page is selected only once the panel loads and only if the host has not picked
        // one yet. With zero pages, nothing is shown.
        Loaded += (_, _) =>
        {
            if (_sections.SelectedItem is null && pages.Count > 0)
            {
                Select(pages[0].Id);
            }
        };
        FitSidebar();
    }

    /// <summary>
    /// Returns true for null focus and for every element except a text box that accepts Return, so
    /// Escape never closes while the user is typing multiple lines.
    /// </summary>
    public static bool EscapeCloses(IInputElement? focused) =>
        !(focused is TextBoxBase box && box.AcceptsReturn);

    public event Action? CloseRequested;
    public event Action<string>? SectionChanged;
    /// <summary>
    /// Null while no row is selected.
    /// </summary>
    public string? SelectedId => (_sections.SelectedItem as ListBoxItem)?.Tag as string;

    /// <summary>
    /// Throws ArgumentException, with the id as its message, when no row has that id.
    /// </summary>
    public void Select(string id)
    {
        var row = _sections.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string?)i.Tag == id)
            ?? throw new ArgumentException(id);
        // Setting the same item again would raise no SelectionChanged, so Show is called directly
        // to refresh the title and tools and to raise SectionChanged.
        if (ReferenceEquals(_sections.SelectedItem, row))
        {
            Show(id);                                         // selection raises once; the page must still rebuild
        }
        else
        {
            _sections.SelectedItem = row;
        }
    }

    /// <summary>
    /// Returns the wrapped content, which is a ScrollViewer for scrolling pages, and null for a
    /// page that has never been shown.
    /// </summary>
    public FrameworkElement? PageOf(string id) => _built.TryGetValue(id, out var page) ? page : null;
    /// <summary>
    /// Focuses the selected row's container, or falls back to the list itself when nothing is
    /// selected or the container has not been generated.
    /// </summary>
    public void FocusSections() => (_sections.ItemContainerGenerator.ContainerFromItem(_sections.SelectedItem) as UIElement ?? _sections).Focus();
    internal ListBox Sections => _sections;
    internal Button CloseButton => _close;
    internal string Title => _title.Text;
    internal TextBlock TitleBlock => _title;

    private void Show(string id)
    {
        // First throws InvalidOperationException for an id missing from the page list.
        var page = _pages.First(p => p.Id == id);
        if (!_built.TryGetValue(id, out var content))         // a second Show must not rebuild every control on the page
        {
            var built = page.Build();                         // build once; reopening must restore the same controls
            content = page.FillsPage ? WithMargins(built) : Scrolling(built);
            _built[id] = content;
        }
        _title.Text = page.Title;
        // Tools are built anew on every Show, unlike the page content, which is cached.
        _tools.Content = page.Tools?.Invoke();
        _page.Content = content;
        SectionChanged?.Invoke(id);
    }

    /// <summary>
    /// Used for pages that fill the area; there is no scroll viewer, so the page handles its own
    /// overflow. The margin is set on the built element itself.
    /// </summary>
    private static FrameworkElement WithMargins(FrameworkElement content)
    {
        // Margins sit under the header; the right keeps the scrollbar clear.
        content.Margin = new Thickness(PageLeft, 6, PageRight, 18);
        return content;
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so the content is given the viewer's width and its text
    /// wraps instead of running off. The viewer is not focusable, so Tab goes straight to the
    /// page's controls.
    /// </summary>
    private static ScrollViewer Scrolling(FrameworkElement content)
    {
        content.Margin = new Thickness(PageLeft, 6, PageRight, 18);
        return new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
    }

    /// <summary>
    /// Row width is 44 + glyph width + glyph right margin (8) + caption width + dot allowance + 1.
    /// Example: a 17-wide glyph and a 100-wide caption give 170, which clamps up to 200; a 190-wide
    /// caption gives 260, which stays at the maximum.
    /// </summary>
    private void FitSidebar()
    {
        // Measured at a fixed 1 device pixel per unit, giving widths in layout units whatever the
        // screen scale.
        var pixelsPerDip = 1d;
        var typeface = new Typeface(Font, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var width = 0d;
        foreach (var row in _sections.Items.Cast<ListBoxItem>())
        {
            var item = (DockPanel)row.Content;
            var symbol = (TextBlock)item.Children[0];
            var label = (TextBlock)item.Children[2];
            // A visible dot needs 14: its 6 diameter plus its 8 left margin, which equals
            // PageRight.
            var dot = item.Children[1].Visibility == Visibility.Visible ? PageRight : 0;  // attention
            symbol.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The caption is measured at its own size (14) and SemiBold, the selected row's
            // weight, so the widest state decides the column and selecting a row never makes its
            // caption wrap.
            var text = new FormattedText(label.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, label.FontSize, Brushes.Black, pixelsPerDip);
            width = Math.Max(width, 44 + symbol.DesiredSize.Width + symbol.Margin.Right +
                text.WidthIncludingTrailingWhitespace + dot + 1);
        }
        // The link and the app line are measured without a width limit, so their full single-line
        // width counts toward the column.
        foreach (var extra in new[] { _link, _appLine })
        {
            if (extra is not null)
            {
                extra.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = Math.Max(width, extra.DesiredSize.Width + 1);
            }
        }
        // Rounded up after clamping; for example, 213.4 becomes 214, so the measured text is never
        // cut by a fraction.
        _sideColumn.Width = new GridLength(Math.Ceiling(Math.Clamp(width, SidebarWidth, SidebarMaxWidth)));
        // At the 260 cap a long link caption would otherwise be clipped, so its text blocks are
        // switched to wrapping.
        if (_link is not null)
        {   // a caption too long for the column wraps
            foreach (var caption in Inside<TextBlock>(_link))
            {
                caption.TextTrimming = TextTrimming.None;             // trimming would shadow wrapping
                caption.TextWrapping = TextWrapping.Wrap;
            }
        }
    }

    /// <summary>
    /// First throws for an unknown id. Null hides the dot and removes both the tooltip and the help
    /// text, so AttentionOf then returns null.
    /// </summary>
    public void SetAttention(string id, string? text)
    {
        var item = _sections.Items.Cast<ListBoxItem>().First(i => (string?)i.Tag == id);
        if (text is null)
        {
            ((DockPanel)item.Content).Children[1].Visibility = Visibility.Collapsed;
            item.ClearValue(ToolTipProperty);
            item.ClearValue(AutomationProperties.HelpTextProperty);
        }
        else
        {
            ShowAttention(item, text);
        }
        FitSidebar();        // the dot changes the width the row needs
    }

    /// <summary>
    /// Reads the help text, but only while the dot is visible, so a cleared attention reads as
    /// null.
    /// </summary>
    public string? AttentionOf(string id)
    {   // which tip the dot shows now
        var item = _sections.Items.Cast<ListBoxItem>().First(i => (string?)i.Tag == id);
        return ((DockPanel)item.Content).Children[1].Visibility == Visibility.Visible
            ? AutomationProperties.GetHelpText(item) : null;
    }

    /// <summary>
    /// Setting the tooltip and help text together keeps what a mouse user sees and what a screen
    /// reader announces the same.
    /// </summary>
    private static void ShowAttention(ListBoxItem item, string text)
    {               // tip and announcement match
        ((DockPanel)item.Content).Children[1].Visibility = Visibility.Visible;
        item.ToolTip = text;
        AutomationProperties.SetHelpText(item, text);
    }

    internal double SidebarActualWidth => _sideColumn.ActualWidth;

    /// <summary>
    /// Depth-first walk of the logical tree, yielding the root itself first when it matches.
    /// Template-generated visuals are not part of the logical tree, so they are not visited.
    /// </summary>
    private static IEnumerable<T> Inside<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T match)
        {
            yield return match;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (var hit in Inside<T>(child))
            {
                yield return hit;
            }
        }
    }

    /// <summary>
    /// Uses weighted luminance (0.299 R + 0.587 G + 0.114 B). Example: a 32,32,32 brush scores 32,
    /// which is below 128, so it is dark; white scores 255, so it is light. A null or non-solid
    /// brush counts as light.
    /// </summary>
    private void ApplyTheme()
    {
        var dark = GetValue(ThemeProbeProperty) is SolidColorBrush brush
            && 0.299 * brush.Color.R + 0.587 * brush.Color.G + 0.114 * brush.Color.B < 128;
        // Skips the palette when the theme has not flipped, since probe changes can arrive without
        // a light/dark change.
        if (_dark == dark)
        {
            return;
        }
        _dark = dark;
        SettingsPalette.Apply(Resources, dark);
    }

    /// <summary>
    /// Secondary text for the app line, colored through the SetText2 resource so it follows the
    /// palette.
    /// </summary>
    private static TextBlock Quiet(string text, double size)
    {
        var block = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
        return block;
    }

    /// <summary>
    /// Parsed anew for each panel. StaticResource lookups only find keys defined above them, so
    /// SetFocus and SetNavFocus must stay before the styles that use them. The unkeyed Button style
    /// applies to every button in the panel, including the close button. The switch thumb moves
    /// from margin 2 to 14, and 14 + 14 fills the 30-wide track.
    /// </summary>
    private static ResourceDictionary Styles() => (ResourceDictionary)XamlReader.Parse("""
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Style x:Key="SetFocus" TargetType="Control">
            <Setter Property="Template"><Setter.Value><ControlTemplate>
              <Border Margin="-4" BorderThickness="2" CornerRadius="11" BorderBrush="{DynamicResource SetAccent}" SnapsToDevicePixels="True" />
            </ControlTemplate></Setter.Value></Setter>
          </Style>
          <Style x:Key="SetNavFocus" TargetType="Control">
            <Setter Property="Template"><Setter.Value><ControlTemplate>
              <Border BorderThickness="2" CornerRadius="8" BorderBrush="{DynamicResource SetAccent}" SnapsToDevicePixels="True" />
            </ControlTemplate></Setter.Value></Setter>
          </Style>
          <Style x:Key="SetNavItem" TargetType="ListBoxItem">
            <Setter Property="FocusVisualStyle" Value="{StaticResource SetNavFocus}" />
            <Setter Property="Margin" Value="0,0,0,2" />
            <Setter Property="Foreground" Value="{DynamicResource SetText}" />
            <Setter Property="Template"><Setter.Value>
              <ControlTemplate TargetType="ListBoxItem">
                <Border x:Name="Back" Background="Transparent" CornerRadius="8" MinHeight="32" Padding="8,4,8,4">
                  <ContentPresenter VerticalAlignment="Center" />
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Back" Property="Background" Value="{DynamicResource SetSurface2}" /></Trigger>
                  <Trigger Property="IsSelected" Value="True">
                    <Setter TargetName="Back" Property="Background" Value="{DynamicResource SetSelected}" />
                    <Setter Property="FontWeight" Value="SemiBold" />
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>
          <Style TargetType="Button">
            <Setter Property="FocusVisualStyle" Value="{StaticResource SetFocus}" />
            <Setter Property="Background" Value="{DynamicResource SetSurface}" />
            <Setter Property="BorderBrush" Value="{DynamicResource SetBorder}" />
            <Setter Property="Foreground" Value="{DynamicResource SetText}" />
            <Setter Property="BorderThickness" Value="1" />
            <Setter Property="Padding" Value="12,4,12,4" />
            <Setter Property="MinHeight" Value="30" />
            <Setter Property="FontSize" Value="14" />
            <Setter Property="FontWeight" Value="Medium" />
            <Setter Property="HorizontalContentAlignment" Value="Center" />
            <Setter Property="VerticalContentAlignment" Value="Center" />
            <Setter Property="Template"><Setter.Value>
              <ControlTemplate TargetType="Button">
                <Border x:Name="Back" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                        BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="9" Padding="{TemplateBinding Padding}" SnapsToDevicePixels="True">
                  <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalAlignment="{TemplateBinding VerticalContentAlignment}" />
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Back" Property="Background" Value="{DynamicResource SetSurface2}" /></Trigger>
                  <Trigger Property="IsPressed" Value="True"><Setter TargetName="Back" Property="Opacity" Value="0.8" /></Trigger>
                  <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.45" /></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>
          <Style x:Key="AccentButtonStyle" TargetType="Button" BasedOn="{StaticResource {x:Type Button}}">
            <Setter Property="Background" Value="{DynamicResource SetAccent}" />
            <Setter Property="BorderBrush" Value="{DynamicResource SetAccent}" />
            <Setter Property="Foreground" Value="{DynamicResource SetOnAccent}" />
          </Style>
          <Style x:Key="ToggleSwitch" TargetType="CheckBox">
            <Setter Property="FocusVisualStyle" Value="{StaticResource SetFocus}" />
            <Setter Property="Cursor" Value="Hand" />
            <Setter Property="Template"><Setter.Value>
              <ControlTemplate TargetType="CheckBox">
                <Border Background="Transparent" Padding="2,5,2,5">
                  <Border x:Name="Track" Width="30" Height="18" CornerRadius="9" Background="{DynamicResource SetSwitchOff}">
                    <Ellipse x:Name="Thumb" Width="14" Height="14" HorizontalAlignment="Left" Margin="2,0,0,0" Fill="{DynamicResource SetSurface}" />
                  </Border>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsChecked" Value="True">
                    <Setter TargetName="Track" Property="Background" Value="{DynamicResource SetAccent}" />
                    <Setter TargetName="Thumb" Property="Margin" Value="14,0,0,0" />
                  </Trigger>
                  <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.45" /></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>
        </ResourceDictionary>
        """);

    /// <summary>
    /// Dot diameter; together with the dot's 8 left margin it makes the 14 that FitSidebar
    /// reserves.
    /// </summary>
    public const double AttentionDot = 6;
}
