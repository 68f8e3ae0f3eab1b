/*
 * Builds the centered panels shown in the detail area: a folder or location overview with create
 * and launch buttons, and a selection summary that offers to launch several profiles at once. Both
 * views start from the same centered stack and use the shared button factory, which wires a plain
 * action to Click. Every action hands control back to the owning MainWindow. Launch buttons are
 * enabled or disabled when the view is built, from SessionManager.Shared.Unavailable, and its
 * non-null text also serves as the tooltip giving the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Main;

/// <summary>
/// Views that fill the detail area when no single profile is being
/// inspected: folder overviews and selection summaries.
/// </summary>
internal static class DetailViews
{
	/// <summary>
	/// An empty folder string stands for the location's root: the view then shows the tray icon,
	/// the location name and the root path, and a missing library replaces the count text.
	/// </summary>
	public static FrameworkElement Folder(MainWindow owner, Location location, string folder)
	{
		ConnectionLibrary library = location.Library;
		int total = library.Count(folder);
		// launchable counts only RDP profiles from In(folder), and it alone decides whether the
		// connect-all button appears.
		int launchable = library.In(folder).Count(c => c.Type == ConnectionType.Rdp);

		StackPanel panel = Centered();
		System.Windows.Shapes.Path icon = folder.Length == 0 ? Ui.Tray(56, Ui.AccentBrush) : Ui.Folder(56, Ui.AccentBrush);
		icon.HorizontalAlignment = HorizontalAlignment.Center;
		panel.Children.Add(icon);

		string title = folder.Length == 0 ? location.Name : FolderPaths.Name(folder);
		panel.Children.Add(new TextBlock
		{
			Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 2),
			TextTrimming = TextTrimming.CharacterEllipsis,
		});

		string count = CountText.Format(total, Strings.Folder_CountOne, Strings.Folder_Count);
		// At the root, a library that does not exist overrides the count with the missing-location
		// text.
		if (folder.Length == 0 && !library.Exists) count = Strings.Location_Missing;

		TextBlock countBlock = Ui.Secondary(count, 14);
		countBlock.HorizontalAlignment = HorizontalAlignment.Center;
		panel.Children.Add(countBlock);

		if (folder.Length == 0)
		{
			TextBlock root = Ui.Secondary(location.Root, 12);
			root.HorizontalAlignment = HorizontalAlignment.Center;
			root.Margin = new Thickness(0, 4, 0, 0);
			panel.Children.Add(root);
		}

		StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
		// Create actions need the library to exist and the workspace to be writable.
		bool ready = library.Exists && !owner.Workspace.ReadOnly;
		actions.Children.Add(Button(Strings.Menu_NewFolder, () => owner.NewFolder(location, folder), ready));

		// The action passed to the factory does nothing, because the real handler below must
		// anchor the menu to this button instance, which only exists after this call. The trailing
		// glyph is drawn by the icon fonts in the fallback list, so the automation name is reset
		// to the plain title.
		Button newConnection = Button(Strings.Toolbar_NewConnection + "  \uE70D", () => { }, ready);
		newConnection.FontFamily = new("Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets");
		newConnection.Click += (_, _) => owner.NewConnectionMenu(newConnection, location, folder).IsOpen = true;
		AutomationProperties.SetName(newConnection, Strings.Toolbar_NewConnection);
		actions.Children.Add(newConnection);

		// Connect-all appears only for two or more RDP profiles; with a launchable count of 1 no
		// button is added.
		if (launchable > 1)
		{
			Button all = Button(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Folder_ConnectAll, launchable),
				() => owner.Connect(library.In(folder).Where(c => c.Type == ConnectionType.Rdp).ToList()), true);
			all.SetResourceReference(FrameworkElement.StyleProperty, "PillButton");
			// A non-null reason disables the button and becomes its tooltip, and ShowOnDisabled
			// keeps that tooltip reachable on the disabled button.
			string unavailable = SessionManager.Shared.Unavailable(ConnectionType.Rdp);
			all.IsEnabled = unavailable is null;
			all.ToolTip = unavailable;
			ToolTipService.SetShowOnDisabled(all, true);
			actions.Children.Add(all);
		}

		panel.Children.Add(actions);
		return panel;
	}

	/// <summary>
	/// Shown when no single profile is selected; with two or more selected
	/// it offers to launch them all, enabled only while every selected
	/// profile's type is available.
	/// </summary>
	public static FrameworkElement Empty(MainWindow owner, IReadOnlyList<Connection> selected)
	{
		StackPanel panel = Centered();

		panel.Children.Add(new TextBlock
		{
			Text = "\uE7F4", Style = Ui.IconStyle, FontSize = 48, Opacity = 0.45,
			HorizontalAlignment = HorizontalAlignment.Center,
		});

		// Exactly one selected profile still gets the none-selected heading; the count appears
		// only from two upward.
		string heading = selected.Count > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Empty_ManySelected, selected.Count) : Strings.Empty_NoneSelected;
		panel.Children.Add(new TextBlock
		{
			Text = heading, FontSize = 18, FontWeight = FontWeights.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 4),
		});

		TextBlock hint = Ui.Secondary(Strings.Empty_Hint, 13);
		hint.HorizontalAlignment = HorizontalAlignment.Center;
		panel.Children.Add(hint);

		if (selected.Count > 1)
		{
			Button connect = Button(Strings.Empty_ConnectAll, () => owner.Connect(selected), true);
			connect.SetResourceReference(FrameworkElement.StyleProperty, "PillButton");
			connect.HorizontalAlignment = HorizontalAlignment.Center;
			connect.Margin = new Thickness(0, 18, 0, 0);
			// The first non-null reason across the selected types disables the button and is shown
			// as its tooltip, even if other types are available.
			string unavailable = selected.Select(c => SessionManager.Shared.Unavailable(c.Type)).FirstOrDefault(u => u is not null);
			connect.IsEnabled = unavailable is null;
			connect.ToolTip = unavailable;
			ToolTipService.SetShowOnDisabled(connect, true);
			panel.Children.Add(connect);
		}

		return panel;
	}

	/// <summary>
	/// The 520 cap gives trimmed titles a bounded width, so long names end in an ellipsis instead
	/// of widening the panel.
	/// </summary>
	static StackPanel Centered() => new()
	{
		VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
		Margin = new Thickness(24), MaxWidth = 520,
	};

	/// <summary>
	/// The enabled state is fixed when the button is built; callers can override IsEnabled
	/// afterwards, as both connect-all buttons do.
	/// </summary>
	static Button Button(string title, Action click, bool enabled)
	{
		Button button = new()
		{
			Content = title, MinWidth = 96, Margin = new Thickness(5, 0, 5, 0), IsEnabled = enabled,
		};
		button.Click += (_, _) => click();
		return button;
	}
}
