/*
 * Static factory methods that build settings pages in code. Page stacks a title and content in a
 * scroll viewer, Card groups rows behind dividers, and Row lays out a title, an optional
 * description and a trailing control. Switch and Choice return controls bound two-way to a
 * property path on the inherited DataContext. Page, Card and Buttons skip null arguments, so
 * callers can pass elements that only apply in some cases.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>WinUI-style building blocks for the settings layout.</summary>
internal static class SettingsKit
{
    public static ScrollViewer Page(string title, params UIElement?[] content)
    {
        var stack = new StackPanel
        {
            Margin = new Thickness(32, 20, 32, 32),
        };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 16),
        });
        // Null entries are skipped, so conditional sections can be passed inline.
        foreach (var element in content)
            if (element is not null) stack.Children.Add(element);
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(2, 20, 0, 8),
    };

    /// <summary>A card grouping rows separated by dividers.</summary>
    public static Border Card(params UIElement?[] rows)
    {
        var panel = new StackPanel();
        // Tracks the last non-null row, so dividers go only between rows and never before the
        // first or after the last.
        UIElement? previous = null;
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (previous is not null)
            {
                var divider = new Border
                {
                    Height = 1,
                };
                divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                // Copied into a local so each pair of handlers sees this row's own predecessor,
                // not the loop variable that moves on.
                var before = previous;
                // Both neighbours recompute the divider when either one's visibility changes, and
                // it shows only while both are Visible. With rows A, B and C, collapsing B hides
                // both dividers around it.
                before.IsVisibleChanged += (_, _) => divider.Visibility =
                    before.Visibility == Visibility.Visible && row.Visibility == Visibility.Visible
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                row.IsVisibleChanged += (_, _) => divider.Visibility =
                    before.Visibility == Visibility.Visible && row.Visibility == Visibility.Visible
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                panel.Children.Add(divider);
            }
            panel.Children.Add(row);
            previous = row;
        }
        var border = new Border { Child = panel };
        // The look comes from the "Card" style resource.
        border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return border;
    }

    /// <summary>A settings row: title, description, and a trailing control (pass null for a plain row).</summary>
    public static Grid Row(string title, string? description = null, UIElement? control = null, string? glyph = null)
    {
        // Star width for the text and auto width for the control, so the control keeps its natural
        // size at the right edge and the text wraps in the rest.
        var grid = new Grid { MinHeight = 48 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 10, 16, 10),
        };
        var titleText = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        if (glyph is not null)
        {
            var indented = new StackPanel { Orientation = Orientation.Horizontal };
            // The glyph cell is 28 wide, and the description below is indented by the same 28 so
            // it lines up with the title text.
            indented.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 16, Width = 28 });
            indented.Children.Add(titleText);
            textPanel.Children.Add(indented);
        }
        else textPanel.Children.Add(titleText);
        if (description is not null)
            textPanel.Children.Add(Secondary(description, glyph is null ? 0 : 28, 2));
        grid.Children.Add(textPanel);
        if (control is not null)
        {
            if (control is FrameworkElement element)
            {
                // Overwrites any margin and vertical alignment the caller set on the control.
                element.Margin = new Thickness(0, 8, 16, 8);
                element.VerticalAlignment = VerticalAlignment.Center;
                // An unnamed control borrows the row title as its accessible name.
                if (string.IsNullOrEmpty(AutomationProperties.GetName(element))) AutomationProperties.SetName(element, title);
            }
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    public static Grid SwitchRow(string title, string path, string? description = null) =>
        Row(title, description, Switch(path));

    public static CheckBox Switch(string path)
    {
        var checkBox = new CheckBox();
        checkBox.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        // Two-way, so toggling writes back to the bound property and changes to that property move
        // the switch.
        checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return checkBox;
    }

    public static ComboBox Choice<T>(string path, IEnumerable<(string Title, T Value)> items, double minWidth = 180)
    {
        // SelectedValuePath Tag makes each item's Tag, the T value, the selected value, so the
        // bound property selects the item whose value it equals.
        var comboBox = new ComboBox { MinWidth = minWidth, SelectedValuePath = "Tag" };
        foreach (var (title, value) in items)
            comboBox.Items.Add(new ComboBoxItem
            {
                Content = title,
                Tag = value,
            });
        comboBox.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return comboBox;
    }

    /// <summary>Secondary text below a group: explains exceptions and which settings are configurable.</summary>
    public static TextBlock Footer(string text) => Secondary(text, 2, 6);

    public static TextBlock Secondary(string text, double left = 0, double top = 2)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(left, top, 0, 0),
        };
        // Follows the theme's secondary text brush as a resource reference.
        textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return textBlock;
    }

    public static Button Button(string title, Action click)
    {
        var button = new Button { Content = title, MinWidth = 80 };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A fixed 20-unit vertical gap.
    /// </summary>
    public static FrameworkElement Spacer() => new Border
    {
        Height = 20
    };

    public static FrameworkElement RightAligned(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Right;
        // Replaces the element's existing margin with a 12-unit top gap.
        element.Margin = new Thickness(0, 12, 0, 0);
        return element;
    }

    public static StackPanel Buttons(params UIElement?[] buttons)
    {
        var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            if (button is null) continue;
            // Every button after the first gets an 8-unit left gap that replaces its own margin;
            // the first keeps its margin.
            if (stackPanel.Children.Count > 0 && button is FrameworkElement element)
                element.Margin = new Thickness(8, 0, 0, 0);
            stackPanel.Children.Add(button);
        }
        return stackPanel;
    }
}
