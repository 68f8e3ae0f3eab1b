/*
 * Builds settings-page element trees in code. A page is a vertical stack, a group pairs a title
 * with a bordered card, and a card stacks rows with one-pixel dividers whose visibility follows
 * the rows. Each row puts wrapped label text in a star column and an optional control in an auto
 * column on the right. Colours are bound with SetResourceReference to keys such as "SetText2",
 * "SetSurface", "SetBorder" and "SetAccent", so they follow resource changes instead of being
 * fixed brushes. The static LinkStyle is read on each LinkLine call and picks one of two link
 * layouts. The About overloads build a masthead and append groups; the second delegates to the
 * first.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RemoteConnections.Foundation;

public static class SettingsParts
{
    /// <summary>
    /// GroupGap is the vertical space between groups. It is applied either as a group's top margin
    /// or as a non-first title's top margin, never both.
    /// </summary>
    public const double GroupGap = 18;
    public const double RowHeight = 46;
    public const double CardPadding = 12;

    /// <summary>
    /// Null entries are skipped, so a caller can pass an element or null for an optional part.
    /// </summary>
    public static StackPanel Page(params UIElement[] parts)
    {
        var page = new StackPanel();
        foreach (var part in parts)
            if (part is not null)
                page.Children.Add(part);
        return page;
    }

    /// <summary>
    /// With first set, the top margin is 0; otherwise it is 18, and the bottom margin is always 6.
    /// The 2 left inset lines the title up with Note.
    /// </summary>
    public static TextBlock GroupTitle(string text, bool first = false)
        => new()
        {
            Text = text,
            FontSize = 13,
            FontWeight = SettingsPanel.Heading,
            Margin = new(2, first ? 0 : GroupGap, 0, 6),
            TextWrapping = TextWrapping.Wrap,
        };

    /// <summary>
    /// The title is built with first: true because the 18 gap sits on the group's own top margin;
    /// otherwise the space above a group would double to 36.
    /// </summary>
    public static StackPanel Group(string title, params UIElement[] rows)
    {
        var group = new StackPanel();
        group.Children.Add(GroupTitle(title, first: true));
        group.Children.Add(Card(rows));
        group.Margin = new(0, GroupGap, 0, 0);
        return group;
    }

    /// <summary>
    /// Null rows are skipped and get no divider. A divider goes before every non-null row except
    /// the first, and previous holds the rows placed so far. Example with rows A, B, C: if B is
    /// hidden, the divider before B hides, but the one before C stays because A is visible, so one
    /// line separates A and C. If A and B are both hidden, C's divider also hides and C sits at the
    /// top with no line.
    /// </summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        var previous = new List<UIElement>();
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (previous.Count > 0)
            {
                // The divider uses the same "SetBorder" key as the card's outline, so both stay
                // the same colour.
                var divider = new Border { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "SetBorder");
                // Copied into a local so the handler keeps the rows above this one after more
                // are added.
                var before = previous.ToArray();
                // The divider shows only while its row and some row above it are visible, so
                // hiding a row never leaves two dividers stacked, one dangling at an edge, or two
                // visible rows touching.
                void Sync(object? s, DependencyPropertyChangedEventArgs e) =>
                    divider.Visibility = before.Any(b => b.Visibility == Visibility.Visible)
                        && row.Visibility == Visibility.Visible
                        ? Visibility.Visible : Visibility.Collapsed;
                // Sync is re-run whenever this row or any row above it changes visibility, because
                // any of them can decide whether this divider shows.
                foreach (var above in before) above.IsVisibleChanged += Sync;
                row.IsVisibleChanged += Sync;
                // Rows passed in already hidden never change visibility, so it is worked out now too.
                Sync(null, default);
                stack.Children.Add(divider);
            }
            stack.Children.Add(row);
            previous.Add(row);
        }
        // Only left and right padding (12) is set; vertical spacing comes from each row's
        // MinHeight and its own margins.
        var card = new Border
        {
            Child = stack,
            BorderThickness = new(1),
            CornerRadius = new(10),
            Padding = new(CardPadding, 0, CardPadding, 0),
        };
        card.SetResourceReference(Border.BackgroundProperty, "SetSurface");
        card.SetResourceReference(Border.BorderBrushProperty, "SetBorder");
        return card;
    }

    /// <summary>
    /// The grid has a star column for the label and an optional sub line, and an auto column for
    /// the control, with a minimum height of 46. The text stack's right margin of 12 keeps long
    /// labels clear of the control.
    /// </summary>
    public static Grid Row(string label, string? sub = null, UIElement? control = null)
    {
        var grid = new Grid { MinHeight = RowHeight };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 8, CardPadding, 8) };
        texts.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (sub is not null) texts.Children.Add(Sub(sub));
        grid.Children.Add(texts);
        // Only a FrameworkElement is placed, so a control that is not one is not added to the row.
        if (control is FrameworkElement element)
        {
            // This overwrites any margin the caller set, so every control gets the same 8 vertical
            // spacing as the labels.
            element.Margin = new(0, 8, 0, 8);
            element.VerticalAlignment = VerticalAlignment.Center;
            // A plain value TextBlock is restyled as secondary text. A block whose first inline is
            // a Hyperlink, as Link builds, keeps its accent colour.
            if (element is TextBlock text && text.Inlines.FirstInline is not Hyperlink)
            {
                text.FontSize = 13;
                text.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
            }
            // The label is used as the accessible name only when the control has none, so Link's
            // own name, its link text, is kept.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(element)))
                AutomationProperties.SetName(element, label);
            Grid.SetColumn(element, 1);
            grid.Children.Add(element);
        }
        return grid;
    }

    /// <summary>
    /// The secondary line style is used for row subtitles and is the base for Note and for the
    /// About version and description lines.
    /// </summary>
    public static TextBlock Sub(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 1, 0, 0),
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
        return block;
    }

    /// <summary>
    /// Note reuses Sub but moves it to a 2 left inset and a 6 top gap, for text that stands below a
    /// card rather than inside a row.
    /// </summary>
    public static TextBlock Note(string text)
    {
        var block = Sub(text);
        block.Margin = new(2, 6, 0, 0);
        return block;
    }

    /// <summary>
    /// A plain CheckBox is restyled through the "ToggleSwitch" resource; its checked state and
    /// events are unchanged.
    /// </summary>
    public static CheckBox Switch()
    {
        var box = new CheckBox();
        box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        return box;
    }

    public static Grid SwitchRow(string label, string? sub, CheckBox box) => Row(label, sub, box);

    public static Grid ChoiceRow(string label, string? sub, ComboBox choice) => Row(label, sub, choice);

    /// <summary>
    /// A Hyperlink is a content element and cannot sit in a Grid on its own, so it is wrapped in a
    /// TextBlock. Setting the automation name here is what stops Row from renaming it to the row
    /// label.
    /// </summary>
    public static TextBlock Link(string text, Action open, string? tooltip = null)
    {
        var link = new Hyperlink(new Run(text)) { ToolTip = tooltip };
        link.SetResourceReference(TextElement.ForegroundProperty, "SetAccent");
        link.Click += (_, _) => open();
        var block = new TextBlock(link) { FontSize = 13 };
        AutomationProperties.SetName(block, text);
        return block;
    }

    /// <summary>
    /// In LabelAndLink mode, text becomes the row label and the link shows linkText, or text when
    /// linkText is null. In the other mode, the link itself is the row's main line. In both modes a
    /// disabled link is greyed by halving its opacity.
    /// </summary>
    public static Grid LinkLine(string text, Action open, string? tooltip = null,
                                bool enabled = true, string? linkText = null, bool external = false)
    {
        if (LinkStyle == LinkRowStyle.LabelAndLink)
        {
            var link = Link(linkText ?? text, open, tooltip);
            link.IsEnabled = enabled;
            if (!enabled) link.Opacity = 0.5;
            return Row(text, control: link);
        }

        // This layout mirrors Row: minimum height 46, star and auto columns, and 8 vertical
        // margins, so these lines align with ordinary rows in the same card.
        var line = Link(text, open, tooltip);
        line.FontSize = 15;
        line.IsEnabled = enabled;
        if (!enabled) line.Opacity = 0.5;
        line.VerticalAlignment = VerticalAlignment.Center;
        line.Margin = new(0, 8, 0, 8);
        var grid = new Grid { MinHeight = RowHeight };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(line);
        if (external)
        {
            // This glyph is added only for external links. It reuses CardPadding (12) as its font
            // size.
            var arrow = new TextBlock
            {
                Text = "\uE8A7",
                FontFamily = SettingsPanel.IconFont,
                FontSize = CardPadding,
                VerticalAlignment = VerticalAlignment.Center,
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(arrow);
        }
        return grid;
    }

    /// <summary>
    /// The value is shared and read on each LinkLine call, so changing it affects only lines built
    /// afterwards.
    /// </summary>
    public static LinkRowStyle LinkStyle { get; set; }

    /// <summary>A row whose label is the text and the link is the control.</summary>
    public static Grid LinkRow(string label, string linkText, Action open, string? tooltip = null)
        => Row(label, control: Link(linkText, open, tooltip));

    public static Button Button(string text, Action click)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Masthead plus groups of rows — the About page shape.</summary>
    public static StackPanel About(ImageSource? icon, string name, string version,
                                   string description, params UIElement[] groups)
    {
        // The auto column holds the optional 84×84 icon. Without an icon, that column collapses to
        // zero width and info's left margin drops from 16 to 0, so the text starts at the edge.
        var head = new Grid { Margin = new(2) };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        if (icon is not null)
            head.Children.Add(new Image
            {
                Source = icon,
                Width = 84,
                Height = 84,
                VerticalAlignment = VerticalAlignment.Center,
            });
        var info = new StackPanel
        {
            Margin = new(icon is null ? 0 : 16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        info.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            FontFamily = SettingsPanel.TitleFont,
            TextWrapping = TextWrapping.Wrap,
        });
        // The version and description reuse Sub for their colour, then are resized to 13 and 13.5
        // with top gaps of 2 and 8.
        var versionLine = Sub(version);
        versionLine.FontSize = 13;
        versionLine.Margin = new(0, 2, 0, 0);
        info.Children.Add(versionLine);
        var descriptionLine = Sub(description);
        descriptionLine.FontSize = 13.5;
        descriptionLine.Margin = new(0, 8, 0, 0);
        info.Children.Add(descriptionLine);
        Grid.SetColumn(info, 1);
        head.Children.Add(info);

        // Page(head) gives the stack, then groups are appended with the same null skipping Page
        // applies.
        var page = Page(head);
        foreach (var part in groups)
            if (part is not null)
                page.Children.Add(part);
        return page;
    }

    /// <summary>About with extra (title, part) groups and an optional small-print block.</summary>
    public static StackPanel About(ImageSource? icon, string name, string version,
                                   string description, IEnumerable<UIElement> groups,
                                   IEnumerable<(string Title, UIElement Part)>? extras,
                                   UIElement? smallPrint)
    {
        // The page order is masthead, groups, each extra wrapped by Group in its own titled card,
        // then small print last. A null extras adds nothing.
        var page = About(icon, name, version, description, groups.ToArray());
        foreach (var (title, part) in extras ?? [])
            page.Children.Add(Group(title, part));
        if (smallPrint is not null) page.Children.Add(smallPrint);
        return page;
    }
}
