/*
 * Supplies static factories for settings and editor forms: section headers, card surfaces that
 * stack rows with dividers, title-and-control rows, toggle switches, hinted text boxes and
 * secondary text. Rows built by Row are passed to Card, and Row and Footer both use Secondary for
 * their smaller text. Styling comes from resource references looked up by key, so the named styles
 * and brushes must be present in the application's resources.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RemoteConnections.Main;

/// <summary>
/// Building blocks for preferences and editor views.
/// </summary>
internal static class FormKit
{
	public static TextBlock Header(string text) => new()
	{
		Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new(2, 18, 0, 8),
	};

	/// <summary>
	/// A Fluent surface containing rows; null rows are skipped
	/// and dividers show only between visible rows.
	/// </summary>
	public static Border Card(params UIElement[] rows)
	{
		StackPanel stack = new();
		UIElement? previous = null;
		foreach (UIElement row in rows)
		{
			// Null entries are skipped, so callers can pass conditional rows inline.
			if (row is null) continue;
			if (previous is not null)
			{
				// Each divider sits between the previous kept row and this one. Sync collapses it
				// unless both neighbours are visible, so a hidden row leaves no doubled or
				// dangling line.
				Border divider = new() { Height = 1 };
				divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
				// before copies previous now, because the local function would otherwise see
				// previous after later iterations reassign it.
				UIElement before = previous;
				void Sync(object? _, DependencyPropertyChangedEventArgs __)
					=> divider.Visibility = before.Visibility == Visibility.Visible && row.Visibility == Visibility.Visible
						? Visibility.Visible : Visibility.Collapsed;
				before.IsVisibleChanged += Sync;
				row.IsVisibleChanged += Sync;
				stack.Children.Add(divider);
			}

			stack.Children.Add(row);
			previous = row;
		}

		Border card = new() { Child = stack };
		card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
		return card;
	}

	/// <summary>
	/// A list row with a title, optional summary text and an optional
	/// control pinned right.
	/// </summary>
	public static Grid Row(string title, UIElement? control = null, string? description = null, double width = 300)
	{
		// Column 0 stretches for the title and description, at least 120 wide, while column 1
		// sizes to fit the control.
		Grid row = new() { MinHeight = 46 };
		row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 120 });
		row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

		StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(16, 8, 16, 8) };
		text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
		if (description is not null) text.Children.Add(Secondary(description));
		row.Children.Add(text);

		if (control is FrameworkElement element)
		{
			element.Margin = new(0, 6, 16, 6);
			element.VerticalAlignment = VerticalAlignment.Center;
			// Controls without an explicit width get the width argument, 300 by default; check
			// boxes such as switches keep their natural size.
			if (element is not CheckBox && double.IsNaN(element.Width)) element.Width = width;
			// The row title becomes the accessible name unless the control already has one.
			if (string.IsNullOrEmpty(AutomationProperties.GetName(element)))
				AutomationProperties.SetName(element, title);
			Grid.SetColumn(element, 1);
			row.Children.Add(element);
		}

		return row;
	}

	public static CheckBox Switch()
	{
		CheckBox box = new();
		box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
		return box;
	}

	public static CheckBox Switch(string path)
	{
		CheckBox box = Switch();
		// The binding has no source, so it resolves path against the inherited DataContext, and
		// TwoWay writes toggles back to that property.
		box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
			new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
		return box;
	}

	/// <summary>
	/// Overlays the hint on the box in a single-cell grid, and the hint ignores hit tests so clicks
	/// reach the box. Callers must place the returned grid, since the box becomes its child.
	/// </summary>
	public static Grid WithHint(this TextBox box, string hint)
	{
		TextBlock text = new()
		{
			Text = hint, Opacity = 0.5, IsHitTestVisible = false,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new(11, 0, 0, 0),
		};
		box.TextChanged += (_, _) => text.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		// The initial state is set here because TextChanged fires only on later edits; a box built
		// with existing text hides the hint at once.
		text.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		AutomationProperties.SetHelpText(box, hint);
		Grid grid = new();
		grid.Children.Add(box);
		grid.Children.Add(text);
		return grid;
	}

	public static TextBlock Footer(string text) => Secondary(text, 2, 6);

	/// <summary>
	/// left and top offset the block, and Footer passes 2 and 6 so that it sits slightly indented
	/// below the preceding element.
	/// </summary>
	public static TextBlock Secondary(string text, double left = 0, double top = 2)
	{
		TextBlock block = new()
		{
			Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12,
			Margin = new(left, top, 0, 0),
		};
		block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
		return block;
	}
}
