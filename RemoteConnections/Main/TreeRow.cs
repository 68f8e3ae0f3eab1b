/*
 * Builds the list items that present the connection tree as a flat, indented list. Factory methods
 * create location, folder and connection rows, each with a one-line layout of chevron or spacer,
 * icon, title and right-hand detail text. Key gives each row a text identity that survives
 * rebuilding the list. Location and folder rows also carry a hidden rename box, which BeginRename
 * and EndRename swap with the title.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;

namespace RemoteConnections.Main;

/// <summary>
/// One row of the connection tree: library location, folder or connection. Carries what the
/// rename and drag-and-drop operations need.
/// </summary>
public sealed class TreeRow : ListBoxItem
{
	private readonly TextBlock _title;
	private readonly TextBox _rename;
	private readonly TextBlock _chevron;

	/// <summary>
	/// Only location and folder rows get a chevron and a rename box and accept drops; for
	/// connection rows both stay null, which Line, BeginRename, EndRename and IsRenaming check for.
	/// </summary>
	private TreeRow(RowKind kind, Location location, string folder, Connection? connection, int depth)
	{
		Kind = kind;
		Location = location;
		Folder = folder;
		Connection = connection;
		Depth = depth;
		SetResourceReference(StyleProperty, "TreeItem");
		_title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
		if (kind != RowKind.Connection)
		{
			_chevron = new TextBlock { Style = Ui.IconStyle, FontSize = 9, Width = 16, TextAlignment = TextAlignment.Center, Opacity = 0.7, Cursor = System.Windows.Input.Cursors.Hand };
			_rename = new TextBox { Visibility = Visibility.Collapsed, MinWidth = 120, Padding = new Thickness(4, 1, 4, 1) };
			AllowDrop = true;
		}
	}

	public RowKind Kind { get; }
	public Location Location { get; }
	/// <summary>Folder path inside the location, or empty for the location itself and for connections.</summary>
	public string Folder { get; }
	public Connection? Connection { get; }
	public int Depth { get; }
	public bool IsExpanded { get; private set; }
	public bool HasChildren { get; private set; }

	/// <summary>Identity across tree rebuilds, for restoring expanded state after a refresh.</summary>
	public string Key => Kind switch
	{
		RowKind.Location => LocationKey(Location),
		RowKind.Folder => FolderKey(Location, Folder),
		_ => ConnectionKey(Connection!.Path),
	};

	/// <summary>
	/// The prefixes keep keys of different kinds apart; a folder "a/b" in a location rooted at R
	/// gives "f|R|a/b".
	/// </summary>
	public static string LocationKey(Location location) => "l|" + location.Root;
	/// <summary>
	/// An empty folder maps to the location key, so the location's own folder shares its identity.
	/// </summary>
	public static string FolderKey(Location location, string folder) => folder.Length == 0 ? LocationKey(location) : "f|" + location.Root + "|" + folder;
	public static string ConnectionKey(string path) => "c|" + path;

	internal TextBlock Chevron => _chevron;
	internal TextBox RenameBox => _rename;

	public string Title => _title.Text;

	public static TreeRow ForLocation(Location location, int count, bool expanded, bool hasChildren = true)
	{
		// The initializer sets IsExpanded and HasChildren before Line runs, because Line reads
		// them for the chevron; `_title = { ... }` sets properties on the existing TextBlock.
		TreeRow row = new(RowKind.Location, location, "", null, 0)
		{
			IsExpanded = expanded, HasChildren = hasChildren,
			_title = { Text = location.Name, FontWeight = FontWeights.SemiBold },
		};
		System.Windows.Shapes.Path glyph = Ui.Tray(16, Ui.AccentBrush);
		// When the library folder is missing, caution-coloured warning text replaces the count.
		string? warning = location.Library.Exists ? null : Strings.Location_Missing;
		row.Content = row.Line(glyph, warning ?? count.ToString(CultureInfo.CurrentCulture), warning is not null);
		AutomationProperties.SetName(row, location.Name);
		return row;
	}

	public static TreeRow ForFolder(Location location, string folder, int depth, int count, bool expanded, bool hasChildren = true)
	{
		TreeRow row = new(RowKind.Folder, location, folder, null, depth)
		{
			IsExpanded = expanded, HasChildren = hasChildren,
			_title = { Text = FolderPaths.Name(folder) },
		};
		System.Windows.Shapes.Path glyph = Ui.Folder(16, Ui.AccentBrush);
		row.Content = row.Line(glyph, count.ToString(CultureInfo.CurrentCulture), false);
		AutomationProperties.SetName(row, FolderPaths.Name(folder));
		return row;
	}

	public static TreeRow ForConnection(Location location, Connection connection, int depth, SessionState? state, string detail)
	{
		TreeRow row = new(RowKind.Connection, location, connection.Folder, connection, depth);
		row._title.Text = connection.Name;
		ServerIcon icon = new(connection.Kind, 22, state);
		// A live session's wording replaces the detail text.
		string right = state switch
		{
			SessionState.Connecting => Strings.Status_Connecting,
			SessionState.Connected => Strings.Status_Connected,
			_ => detail,
		};
		DockPanel line = row.Line(icon, right, false);
		// Coloured connection wording.
		if (state.HasValue && line.Children[0] is TextBlock rightText)
		{
			rightText.Foreground = state == SessionState.Connected ? Ui.ConnectedBrush : Ui.ConnectingBrush;
		}
		row.Content = line;
		// A tooltip is shown only when the host is non-empty.
		row.ToolTip = connection.Host.Length > 0 ? connection.Host : null;
		AutomationProperties.SetName(row, connection.Name);
		return row;
	}

	private DockPanel Line(System.Windows.FrameworkElement icon, string right, bool warning)
	{
		// Each depth level indents by 18 pixels; depth 2 gives a left margin of 36.
		DockPanel line = new() { LastChildFill = true, Margin = new Thickness(Depth * 18, 3, 0, 3) };
		TextBlock detail = Ui.Secondary(right ?? "", 12);
		detail.Margin = new Thickness(8, 0, 2, 0);
		detail.VerticalAlignment = VerticalAlignment.Center;
		if (warning) { detail.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush"); }
		// The detail docks right and the labels grid is added last, so under LastChildFill the
		// title takes the remaining width and trims with an ellipsis.
		DockPanel.SetDock(detail, Dock.Right);
		line.Children.Add(detail);
		if (_chevron is not null)
		{
			_chevron.Text = IsExpanded ? "\uE70D" : "\uE76C";
			// Hidden rather than Collapsed keeps the chevron's width, so titles stay aligned when
			// there are no children.
			_chevron.Visibility = HasChildren ? Visibility.Visible : Visibility.Hidden;
		}
		// Connection rows get a 16-wide spacer that matches the chevron's width.
		FrameworkElement indent = _chevron ?? new TextBlock { Width = 16 };
		DockPanel.SetDock(indent, Dock.Left);
		line.Children.Add(indent);
		icon.Margin = new Thickness(2, 0, 8, 0);
		icon.VerticalAlignment = VerticalAlignment.Center;
		DockPanel.SetDock(icon, Dock.Left);
		line.Children.Add(icon);
		// The title and rename box share one grid cell, so the box appears in the title's place
		// while renaming.
		Grid labels = new() { VerticalAlignment = VerticalAlignment.Center };
		labels.Children.Add(_title);
		if (_rename is not null) { labels.Children.Add(_rename); }
		line.Children.Add(labels);
		return line;
	}

	public void BeginRename()
	{
		// On connection rows this does nothing. Selecting all lets typing replace the whole name.
		if (_rename is null) { return; }
		_rename.Text = _title.Text;
		_title.Visibility = Visibility.Collapsed;
		_rename.Visibility = Visibility.Visible;
		_rename.Focus();
		_rename.SelectAll();
	}

	/// <summary>
	/// On connection rows this is false, because a null box yields null, not Visible.
	/// </summary>
	public bool IsRenaming => _rename?.Visibility == Visibility.Visible;

	public void EndRename()
	{
		// Only visibility is swapped back; the typed text stays in RenameBox and the title is not
		// changed.
		if (_rename is null) { return; }
		_rename.Visibility = Visibility.Collapsed;
		_title.Visibility = Visibility.Visible;
	}
}
