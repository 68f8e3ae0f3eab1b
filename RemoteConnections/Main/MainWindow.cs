using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Direct;
using RemoteConnections.Foundation;
using RemoteConnections.Import;
using RemoteConnections.Platform;
using RemoteConnections.Settings;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Main;

/// <summary>
/// The application's window: the connection tree on the left; on the right the detail area for
/// what is selected, with each open session in a tab beside it.
/// </summary>
public sealed class MainWindow : Window
{
	/// <summary>The kinds a new connection can be, in the order the menus list them.</summary>
	private static readonly ConnectionType[] Types =
	[
		ConnectionType.Rdp, ConnectionType.Ssh, ConnectionType.Telnet, ConnectionType.Vnc,
		ConnectionType.Sftp, ConnectionType.Scp, ConnectionType.Ftp,
	];

	private readonly ListBox _tree;
	private readonly TextBox _search;
	private readonly ContentControl _treeNote;
	private readonly ColumnDefinition _treeColumn;
	private readonly TabControl _tabs;
	private readonly TabItem _detailsTab;
	private readonly Grid _pages;
	private readonly ContentControl _detail;
	private readonly Dictionary<Session, (TabItem Tab, FrameworkElement View)> _sessionTabs = [];
	private Point _dragStart;
	private bool _rebuilding;
	private bool _syncing;
	private bool _rebuildQueued;
	// The one connection the detail area shows, and the slot of its session card above the editor.
	private Connection? _shown;
	private ContentControl? _card;

	/// <summary>The open main window, or null once it has closed.</summary>
	public static MainWindow? Current { get; private set; }

	public Workspace Workspace { get; }

	public MainWindow(Workspace workspace)
	{
		Workspace = workspace;
		Current = this;
		SetResourceReference(StyleProperty, typeof(Window));
		Title = AppInfo.WindowName;
		Width = 1100;
		Height = 720;
		MinWidth = 720;
		MinHeight = 420;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		UseLayoutRounding = true;

		// Sign-in dialogs of the sessions open over this window.
		SessionManager.Shared.Owner = this;
		// Settings asked for once this window is gone opens a new one over the same workspace.
		SettingsPanelHost.Reopen = () => WindowClosing.Quitting ? null : Reopened(workspace);

		// The tree: one flat list of rows, indented by depth.
		_tree = new ListBox
		{
			SelectionMode = SelectionMode.Extended, BorderThickness = new Thickness(0),
			Background = Brushes.Transparent, AllowDrop = true, ContextMenu = new ContextMenu(),
		};
		ScrollViewer.SetHorizontalScrollBarVisibility(_tree, ScrollBarVisibility.Disabled);
		AutomationProperties.SetName(_tree, Strings.Tree_Connections);
		_tree.MouseDoubleClick += OnTreeDoubleClick;
		_tree.KeyDown += OnTreeKeyDown;
		_tree.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(_tree);
		_tree.PreviewMouseMove += OnTreeMouseMove;
		_tree.DragOver += (_, e) =>
		{
			e.Effects = DropTarget(e) is not null ? DragDropEffects.Move : DragDropEffects.None;
			e.Handled = true;
		};
		_tree.Drop += (_, e) =>
		{
			if (DropTarget(e) is { } row && e.Data.GetData(DataFormats.FileDrop) is string[] files)
				Workspace.Move(files, row.Location, row.Folder);
		};
		_tree.ContextMenuOpening += OnTreeContextMenu;
		// Shown over the tree when it has nothing to list.
		_treeNote = new ContentControl { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16) };

		// The toolbar above the tree: search, and a new connection where the selection is.
		_search = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
		AutomationProperties.SetName(_search, Strings.Search_Placeholder);
		_search.TextChanged += (_, _) => Rebuild();
		_search.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape) _search.Clear();
			else if (e.Key == Key.Down && _tree.Items.Count > 0) (_tree.SelectedItem as TreeRow ?? (TreeRow)_tree.Items[0]).Focus();
		};
		Button newConnection = new() { Content = "\uE710", ToolTip = Strings.Toolbar_NewConnection, Margin = new Thickness(4, 0, 0, 0) };
		newConnection.SetResourceReference(StyleProperty, "GlyphButton");
		AutomationProperties.SetName(newConnection, Strings.Toolbar_NewConnection);
		newConnection.Click += (_, _) =>
		{
			if (CurrentPlace() is { } place) NewConnectionMenu(newConnection, place.Location, place.Folder).IsOpen = true;
			else AddLocation();
		};
		newConnection.IsEnabled = !workspace.ReadOnly;
		DockPanel toolbar = new() { Margin = new Thickness(8, 8, 8, 6) };
		DockPanel.SetDock(newConnection, Dock.Right);
		toolbar.Children.Add(newConnection);
		toolbar.Children.Add(_search.WithHint(Strings.Search_Placeholder));

		DockPanel left = new();
		DockPanel.SetDock(toolbar, Dock.Top);
		left.Children.Add(toolbar);
		Grid treeArea = new();
		treeArea.Children.Add(_tree);
		treeArea.Children.Add(_treeNote);
		left.Children.Add(treeArea);
		Border leftPane = new() { Child = left, BorderThickness = new Thickness(0, 0, 1, 0) };
		leftPane.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");

		// The tabs only switch; the views stay in one grid and are hidden, not removed, so a
		// session in a tab that is not shown keeps its window, its connection and its size.
		_detailsTab = new TabItem { Header = Strings.Tab_Details };
		_tabs = new TabControl { Padding = new Thickness(0), BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed, Margin = new Thickness(6, 6, 6, 0) };
		_tabs.Items.Add(_detailsTab);
		_tabs.SelectionChanged += OnTabChanged;
		// Choosing in the tree shows what is chosen.
		_tree.SelectionChanged += (_, e) =>
		{
			if (_rebuilding) return;
			Sessions.Terminal.TerminalSharing.Follow(SessionsOf(e.AddedItems), SessionsOf(e.RemovedItems), SessionsOf(_tree.Items));
			ShowDetail();
			_tabs.SelectedItem = _detailsTab;
		};
		_detail = new ContentControl { Focusable = false };
		_pages = new Grid();
		_pages.Children.Add(_detail);
		DockPanel right = new();
		DockPanel.SetDock(_tabs, Dock.Top);
		right.Children.Add(_tabs);
		right.Children.Add(_pages);

		// The tree's width is the one it was left at.
		_treeColumn = new ColumnDefinition { Width = new GridLength(Preferences.Shared.TreeWidth), MinWidth = 220, MaxWidth = 520 };
		Grid body = new();
		body.ColumnDefinitions.Add(_treeColumn);
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		body.Children.Add(leftPane);
		GridSplitter splitter = new() { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, Focusable = false };
		splitter.DragCompleted += (_, _) => Preferences.Shared.TreeWidth = _treeColumn.ActualWidth;
		Grid.SetColumn(splitter, 1);
		body.Children.Add(splitter);
		Grid.SetColumn(right, 2);
		body.Children.Add(right);

		DockPanel root = new();
		Menu menu = MenuBar();
		DockPanel.SetDock(menu, Dock.Top);
		root.Children.Add(menu);
		root.Children.Add(body);
		Content = root;

		InputBindings.Add(new KeyBinding(new Command(FocusSearch), Key.F, ModifierKeys.Control));
		InputBindings.Add(new KeyBinding(new Command(() => ShowSettings(null, null)), Key.OemComma, ModifierKeys.Control));

		workspace.Changed += Rebuild;
		workspace.Reloaded += Rebuild;
		workspace.Problem += OnProblem;
		SessionManager.Shared.Changed += OnSessionsChanged;

		// Closing the window ends the open sessions, once the user agrees.
		Closing += (_, e) =>
		{
			if (!e.Cancel && !App.ConfirmDisconnect(this)) e.Cancel = true;
		};
		Closed += (_, _) =>
		{
			workspace.Changed -= Rebuild;
			workspace.Reloaded -= Rebuild;
			workspace.Problem -= OnProblem;
			SessionManager.Shared.Changed -= OnSessionsChanged;
			if (ReferenceEquals(Current, this)) Current = null;
		};

		Rebuild();
		SyncSessions();
	}

	private static MainWindow Reopened(Workspace workspace)
	{
		MainWindow window = new(workspace);
		WindowHelpers.Present(window);
		return window;
	}

	// ====================================================================
	// What the views of the detail area and the settings ask of the window
	// ====================================================================

	/// <summary>Opens a session for each connection; one connection alone says why it can't be opened.</summary>
	public void Connect(IReadOnlyList<Connection> connections)
	{
		foreach (Connection connection in connections)
		{
			if (Workspace.FindConnection(connection.Path) is not { } found) continue;
			string? reason = found.Connection.Host.Trim().Length == 0 ? Strings.Problem_NoServer : SessionManager.Shared.Unavailable(found.Connection.Type);
			if (reason is not null)
			{
				if (connections.Count == 1) ShowProblem(reason);
				continue;
			}
			SessionManager.Shared.Open(found.Location, found.Connection);
		}
	}

	/// <summary>Creates a folder inside <paramref name="folder"/> and starts renaming it.</summary>
	public void NewFolder(Location location, string folder)
	{
		if (Workspace.ReadOnly || !location.Library.Exists) return;
		if (location.Library.CreateFolder(folder, Strings.Name_NewFolder) is not { } created) return;
		if (Select(location, folder, TreeRow.FolderKey(location, created)) is { } row) BeginRename(row);
	}

	/// <summary>The kinds of connection to create in <paramref name="folder"/>, opening under <paramref name="anchor"/>.</summary>
	public ContextMenu NewConnectionMenu(FrameworkElement anchor, Location location, string folder)
	{
		ContextMenu menu = new() { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
		foreach (ConnectionType type in Types)
			menu.Items.Add(Ui.MenuItem(TypeName(type), () => NewConnection(location, folder, type)));
		return menu;
	}

	public void ShowSettings(SettingsSection? section, string? user) => SettingsWindow.ShowSingle(this, section, user);

	// ====================================================================
	// Places left to the features joined into this window
	// ====================================================================

	/// <summary>The detail area for one selected connection: the connection editor.</summary>
	private UIElement EditorFor(Location location, Connection connection) => new ConnectionEditor(this, location, connection);

	/// <summary>Imports connections from a file, or from the SSH configuration when <paramref name="sshConfig"/>.</summary>
	private void ShowImport(bool sshConfig)
	{
		var place = CurrentPlace();
		ImportWindow.Show(this, Workspace, sshConfig, place?.Location, place?.Folder ?? "");
	}

	/// <summary>Turns typing into every selected terminal session on or off.</summary>
	private void ToggleTypeInAll()
	{
		// The sessions of the connections chosen in the tree; fewer than two means every open terminal.
		Sessions.Terminal.TerminalSharing.Toggle(SessionsOf(_tree.SelectedItems));
	}

	// ====================================================================
	// Menu bar
	// ====================================================================

	private Menu MenuBar()
	{
		bool writable = !Workspace.ReadOnly;
		MenuItem file = new() { Header = Strings.Menu_File };
		foreach (ConnectionType type in Types)
			file.Items.Add(Ui.MenuItem(MenuName(type), () => NewConnectionHere(type), enabled: writable));
		file.Items.Add(new Separator());
		file.Items.Add(Ui.MenuItem(Strings.Menu_NewFolder, () =>
		{
			if (CurrentPlace() is { } place) NewFolder(place.Location, place.Folder);
		}, enabled: writable));
		file.Items.Add(Ui.MenuItem(Strings.Menu_AddLocation, AddLocation, enabled: writable));
		file.Items.Add(new Separator());
		file.Items.Add(Ui.MenuItem(ImportStrings.Menu, () => ShowImport(false), enabled: writable));
		file.Items.Add(Ui.MenuItem(ImportStrings.SshConfigMenu, () => ShowImport(true), enabled: writable));
		file.Items.Add(new Separator());
		file.Items.Add(Ui.MenuItem(Strings.Menu_Settings, () => ShowSettings(null, null), "Ctrl+,"));
		file.Items.Add(new Separator());
		file.Items.Add(Ui.MenuItem(Strings.Menu_Exit, Close));

		MenuItem edit = new() { Header = Strings.Menu_Edit };
		edit.Items.Add(Ui.MenuItem(Strings.Context_Connect, () => Connect(SelectedConnections()), "Enter"));
		edit.Items.Add(Ui.MenuItem(Strings.Context_Rename, RenameSelected, "F2", writable));
		edit.Items.Add(Ui.MenuItem(Strings.Context_Duplicate, () =>
		{
			if (_tree.SelectedItems.Count == 1 && _tree.SelectedItem is TreeRow { Connection: { } connection } row) Duplicate(row.Location, connection);
		}, enabled: writable));
		edit.Items.Add(Ui.MenuItem(Strings.Context_Delete, DeleteSelected, Strings.Key_Delete, writable));
		edit.Items.Add(new Separator());
		edit.Items.Add(Ui.MenuItem(Strings.Menu_Find, FocusSearch, "Ctrl+F"));
		edit.Items.Add(new Separator());
		edit.Items.Add(Ui.MenuItem(Strings.TypeInAll_Menu, ToggleTypeInAll));

		MenuItem help = new() { Header = Strings.Menu_Help };
		DirectApp.FillHelpMenu(help, () => ShowSettings(SettingsSection.About, null));

		return new Menu { Items = { file, edit, help } };
	}

	private void FocusSearch()
	{
		_search.Focus();
		_search.SelectAll();
	}

	private void AddLocation()
	{
		if (LocationActions.Add(this, Workspace) is { } added)
			Select(added, "", TreeRow.LocationKey(added));
	}

	/// <summary>Where a new connection or folder goes: the selected row's folder, else the default folder from Settings, else the first location's top.</summary>
	private (Location Location, string Folder)? CurrentPlace()
	{
		if (_tree.SelectedItem is TreeRow row) return (row.Location, row.Folder);
		// Settings stores the default folder with its location, as "root|folder".
		string[] chosen = Preferences.Shared.DefaultFolder.Split('|', 2);
		if (chosen.Length == 2 && Workspace.Find(chosen[0]) is { } location && (chosen[1].Length == 0 || location.Library.Folders.Contains(chosen[1])))
			return (location, chosen[1]);
		return Workspace.Locations.FirstOrDefault() is { } first ? (first, "") : null;
	}

	private void NewConnectionHere(ConnectionType type)
	{
		if (CurrentPlace() is { } place) NewConnection(place.Location, place.Folder, type);
		else AddLocation();
	}

	/// <summary>Creates a connection of this kind with the remembered defaults, and selects it for editing.</summary>
	private void NewConnection(Location location, string folder, ConnectionType type)
	{
		if (Workspace.ReadOnly || !location.Library.Exists) return;
		ConnectionSettings defaults = Preferences.Shared.NewConnection(folder) with { Type = type, Port = type.DefaultPort() };
		if (location.Library.Create(folder, defaults, Strings.Name_NewConnection) is { } path)
			Select(location, folder, TreeRow.ConnectionKey(path));
	}

	private void Duplicate(Location location, Connection connection)
	{
		if (Workspace.ReadOnly) return;
		if (location.Library.Duplicate(connection) is { } path)
			Select(location, connection.Folder, TreeRow.ConnectionKey(path));
	}

	private static string TypeName(ConnectionType type) => type switch
	{
		ConnectionType.Ssh => Strings.NewConnection_Ssh,
		ConnectionType.Telnet => Strings.NewConnection_Telnet,
		ConnectionType.Vnc => Strings.NewConnection_Vnc,
		ConnectionType.Sftp => Strings.NewConnection_Sftp,
		ConnectionType.Scp => Strings.NewConnection_Scp,
		ConnectionType.Ftp => Strings.NewConnection_Ftp,
		_ => Strings.NewConnection_RemoteDesktop,
	};

	private static string MenuName(ConnectionType type) => type switch
	{
		ConnectionType.Ssh => Strings.Menu_NewSsh,
		ConnectionType.Telnet => Strings.Menu_NewTelnet,
		ConnectionType.Vnc => Strings.Menu_NewVnc,
		ConnectionType.Sftp => Strings.Menu_NewSftp,
		ConnectionType.Scp => Strings.Menu_NewScp,
		ConnectionType.Ftp => Strings.Menu_NewFtp,
		_ => Strings.Menu_NewRemoteDesktop,
	};

	// ====================================================================
	// The tree
	// ====================================================================

	private bool Searching => _search.Text.Trim().Length > 0;

	/// <summary>Fills the tree again from the workspace, keeping what was selected.</summary>
	private void Rebuild()
	{
		// A rename in progress keeps its row; the tree is filled again once it ends.
		if (_tree.Items.OfType<TreeRow>().Any(r => r.IsRenaming)) return;

		HashSet<string> selected = [.. _tree.SelectedItems.OfType<TreeRow>().Select(r => r.Key)];
		bool focused = _tree.IsKeyboardFocusWithin;
		_rebuilding = true;
		_tree.Items.Clear();
		if (Searching) AddResults(_search.Text.Trim());
		else
			foreach (Location location in Workspace.Locations)
				AddLocationRows(location);
		foreach (TreeRow row in _tree.Items.OfType<TreeRow>())
			if (selected.Contains(row.Key)) _tree.SelectedItems.Add(row);
		_rebuilding = false;

		AutomationProperties.SetName(_tree, Searching ? Strings.Tree_Results : Strings.Tree_Connections);
		_treeNote.Content = Workspace.Locations.Count == 0 ? ChooseLocationNote()
			: Searching && _tree.Items.Count == 0 ? Ui.Secondary(Strings.Tree_NoResults, 13)
			: null;
		if (focused && _tree.SelectedItem is TreeRow current)
			Dispatcher.BeginInvoke(() => current.Focus(), DispatcherPriority.Loaded);
		ShowDetail();
	}

	private UIElement ChooseLocationNote()
	{
		StackPanel note = new();
		note.Children.Add(new TextBlock { Text = Strings.Location_ChooseText, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
		Button choose = new() { Content = Strings.Location_Choose, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), IsEnabled = !Workspace.ReadOnly };
		choose.Click += (_, _) => AddLocation();
		note.Children.Add(choose);
		return note;
	}

	private void AddLocationRows(Location location)
	{
		ConnectionLibrary library = location.Library;
		bool expanded = IsExpanded(TreeRow.LocationKey(location), true);
		bool hasChildren = library.Folders.Count > 0 || library.Connections.Count > 0;
		Add(TreeRow.ForLocation(location, library.Count(""), expanded, hasChildren));
		if (expanded) AddFolderRows(location, "", 1);
	}

	private void AddFolderRows(Location location, string folder, int depth)
	{
		ConnectionLibrary library = location.Library;
		foreach (string sub in library.Subfolders(folder))
		{
			bool expanded = IsExpanded(TreeRow.FolderKey(location, sub), false);
			bool hasChildren = library.Count(sub) > 0 || library.Subfolders(sub).Count > 0;
			Add(TreeRow.ForFolder(location, sub, depth, library.Count(sub), expanded, hasChildren));
			if (expanded) AddFolderRows(location, sub, depth + 1);
		}
		foreach (Connection connection in library.In(folder))
			Add(TreeRow.ForConnection(location, connection, depth, SessionManager.Shared.State(connection.Path), TypeName(connection.Type)));
	}

	/// <summary>What the search finds, under the location it is in, each with its folder.</summary>
	private void AddResults(string query)
	{
		foreach (Location location in Workspace.Locations)
		{
			IReadOnlyList<Connection> found = location.Library.Search(query);
			if (found.Count == 0) continue;
			Add(TreeRow.ForLocation(location, found.Count, true));
			foreach (Connection connection in found)
				Add(TreeRow.ForConnection(location, connection, 1, SessionManager.Shared.State(connection.Path), FolderPaths.Display(connection.Folder)));
		}
	}

	private void Add(TreeRow row)
	{
		if (row.Chevron is { } chevron)
			chevron.MouseLeftButtonDown += (_, e) =>
			{
				Toggle(row);
				e.Handled = true;
			};
		if (row.RenameBox is { } box)
		{
			box.KeyDown += (_, e) =>
			{
				if (e.Key is not (Key.Enter or Key.Escape)) return;
				EndRename(row, e.Key == Key.Enter);
				e.Handled = true;
			};
			box.LostKeyboardFocus += (_, _) => EndRename(row, true);
		}
		_tree.Items.Add(row);
	}

	/// <summary>
	/// Whether a row is open. Before anything was ever opened or closed, the locations are open and
	/// their folders closed.
	/// </summary>
	private static bool IsExpanded(string key, bool byDefault) =>
		Preferences.Shared.ExpandedFolders is { } keys ? keys.Contains(key) : byDefault;

	private void SetExpanded(IEnumerable<string> open, IEnumerable<string> closed)
	{
		List<string> keys = [.. Preferences.Shared.ExpandedFolders ?? [.. Workspace.Locations.Select(TreeRow.LocationKey)]];
		keys.RemoveAll(closed.Contains);
		keys.AddRange(open.Where(k => !keys.Contains(k)));
		Preferences.Shared.ExpandedFolders = keys;
	}

	private void Toggle(TreeRow row)
	{
		if (row.Kind == RowKind.Connection || !row.HasChildren || Searching) return;
		if (row.IsExpanded) SetExpanded([], [row.Key]);
		else SetExpanded([row.Key], []);
		Rebuild();
	}

	/// <summary>Opens the folders down to <paramref name="folder"/> and selects the row with this key.</summary>
	private TreeRow? Select(Location location, string folder, string key)
	{
		List<string> open = [TreeRow.LocationKey(location)];
		for (string f = folder; f.Length > 0; f = FolderPaths.Parent(f))
			open.Add(TreeRow.FolderKey(location, f));
		SetExpanded(open, []);
		_search.Text = "";
		Rebuild();
		if (_tree.Items.OfType<TreeRow>().FirstOrDefault(r => r.Key == key) is not { } row) return null;
		_tree.SelectedItem = row;
		_tree.ScrollIntoView(row);
		Dispatcher.BeginInvoke(() => row.Focus(), DispatcherPriority.Loaded);
		return row;
	}

	/// <summary>Selects a connection again after a rename gave it another file.</summary>
	internal void Reselect(Location location, Connection connection) =>
		Select(location, connection.Folder, TreeRow.ConnectionKey(connection.Path));

	/// <summary>The open sessions of the connection rows among <paramref name="rows"/>, in their order.</summary>
	private static IEnumerable<Session> SessionsOf(System.Collections.IEnumerable rows) =>
		rows.OfType<TreeRow>().Select(r => r.Connection).OfType<Connection>().Select(c => SessionManager.Shared.Find(c.Path)).OfType<Session>();

	private List<Connection> SelectedConnections() => [.. _tree.SelectedItems.OfType<TreeRow>().Select(r => r.Connection).OfType<Connection>()];

	private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
	{
		DependencyObject? source = e.OriginalSource as DependencyObject;
		if (Ui.FindParent<TreeRow>(source) is not { } row)
		{
			// A double-click on the empty space below the rows reads the folders again.
			if (Ui.FindParent<ScrollBar>(source) is null) Workspace.Reload();
			return;
		}
		if (row.IsRenaming) return;
		if (row.Connection is { } connection) Connect([connection]);
		else Toggle(row);
		e.Handled = true;
	}

	private void OnTreeKeyDown(object sender, KeyEventArgs e)
	{
		// Keys typed into a rename box are its own.
		if (e.OriginalSource is TextBox || _tree.SelectedItem is not TreeRow row) return;
		switch (e.Key)
		{
			case Key.Enter when SelectedConnections() is { Count: > 0 } connections: Connect(connections); break;
			case Key.Enter: Toggle(row); break;
			case Key.Right when !row.IsExpanded: Toggle(row); break;
			case Key.Left when row.IsExpanded: Toggle(row); break;
			case Key.F2: RenameSelected(); break;
			case Key.Delete: DeleteSelected(); break;
			default: return;
		}
		e.Handled = true;
	}

	private void RenameSelected()
	{
		// Connections are renamed in the editor; locations and folders in the tree.
		if (!Workspace.ReadOnly && _tree.SelectedItems.Count == 1 && _tree.SelectedItem is TreeRow { Kind: not RowKind.Connection } row)
			BeginRename(row);
	}

	/// <summary>
	/// Starts renaming once the row is laid out and a closing menu has handed focus back, so the
	/// rename box keeps the focus it takes; the row is found again by its key in case the tree was
	/// filled again meanwhile.
	/// </summary>
	private void BeginRename(TreeRow row) => Dispatcher.BeginInvoke(() =>
		_tree.Items.OfType<TreeRow>().FirstOrDefault(r => r.Key == row.Key)?.BeginRename(), DispatcherPriority.Background);

	private void EndRename(TreeRow row, bool commit)
	{
		if (!row.IsRenaming) return;
		string name = row.RenameBox.Text;
		row.EndRename();
		if (commit && name.Trim().Length > 0 && name.Trim() != row.Title)
		{
			if (row.Kind == RowKind.Location)
				Workspace.Rename(row.Location, name);
			else if (row.Location.Library.RenameFolder(row.Folder, name) is { } renamed)
			{
				// The renamed folder stays open if it was.
				if (row.IsExpanded) SetExpanded([TreeRow.FolderKey(row.Location, renamed)], [row.Key]);
				Select(row.Location, FolderPaths.Parent(renamed), TreeRow.FolderKey(row.Location, renamed));
				return;
			}
		}
		Rebuild();
	}

	private void OnTreeMouseMove(object sender, MouseEventArgs e)
	{
		if (e.LeftButton != MouseButtonState.Pressed || Workspace.ReadOnly) return;
		Vector moved = e.GetPosition(_tree) - _dragStart;
		if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
		if (Ui.FindParent<TreeRow>(e.OriginalSource as DependencyObject) is not { Connection: not null, IsSelected: true }) return;
		// Dragged as files, so a drop from the file explorer moves in the same way.
		string[] files = [.. SelectedConnections().Select(c => c.Path)];
		DragDrop.DoDragDrop(_tree, new DataObject(DataFormats.FileDrop, files), DragDropEffects.Move | DragDropEffects.Copy);
	}

	/// <summary>The row whose folder the dragged files would move to, or null.</summary>
	private TreeRow? DropTarget(DragEventArgs e) =>
		!Workspace.ReadOnly && e.Data.GetDataPresent(DataFormats.FileDrop)
		&& Ui.FindParent<TreeRow>(e.OriginalSource as DependencyObject) is { } row && row.Location.Library.Exists
			? row : null;

	private void OnTreeContextMenu(object sender, ContextMenuEventArgs e)
	{
		TreeRow? row = Ui.FindParent<TreeRow>(e.OriginalSource as DependencyObject);
		if (row is not null && !row.IsSelected) _tree.SelectedItem = row;
		ItemCollection items = _tree.ContextMenu.Items;
		items.Clear();
		if (row is null) items.Add(Ui.MenuItem(Strings.Menu_AddLocation, AddLocation, enabled: !Workspace.ReadOnly));
		else if (row.Connection is not null) ConnectionCommands(items, row);
		else FolderCommands(items, row);
	}

	private void ConnectionCommands(ItemCollection items, TreeRow row)
	{
		List<Connection> connections = SelectedConnections();
		bool many = connections.Count > 1;
		List<string> open = [.. connections.Select(c => c.Path).Where(p => SessionManager.Shared.Find(p) is not null)];
		bool writable = !Workspace.ReadOnly;
		items.Add(Ui.MenuItem(many ? Strings.Context_ConnectMany : Strings.Context_Connect, () => Connect(connections), "Enter"));
		if (!many && open.Count == 1) items.Add(Ui.MenuItem(Strings.Context_ShowSession, () => SessionManager.Shared.Show(open[0])));
		if (open.Count > 0) items.Add(Ui.MenuItem(many ? Strings.Context_DisconnectMany : Strings.Context_Disconnect, () => open.ForEach(SessionManager.Shared.Disconnect)));
		items.Add(new Separator());
		if (!many) items.Add(Ui.MenuItem(Strings.Context_Duplicate, () => Duplicate(row.Location, row.Connection!), enabled: writable));
		MenuItem move = new() { Header = Strings.Context_MoveTo, IsEnabled = writable };
		string[] files = [.. connections.Select(c => c.Path)];
		foreach (Location location in Workspace.Locations.Where(l => l.Library.Exists))
			foreach (string folder in location.Library.Folders.Prepend(""))
				move.Items.Add(Ui.MenuItem(folder.Length == 0 ? location.Name : location.Name + " / " + FolderPaths.Display(folder),
					() => Workspace.Move(files, location, folder)));
		items.Add(move);
		items.Add(Ui.MenuItem(Strings.Context_ShowInExplorer, () => Shell.ShowInExplorer(files)));
		items.Add(new Separator());
		items.Add(Ui.MenuItem(Strings.Context_Delete, DeleteSelected, Strings.Key_Delete, writable));
	}

	private void FolderCommands(ItemCollection items, TreeRow row)
	{
		Location location = row.Location;
		bool writable = !Workspace.ReadOnly && location.Library.Exists;
		items.Add(Ui.MenuItem(Strings.Menu_NewFolder, () => NewFolder(location, row.Folder), enabled: writable));
		MenuItem create = new() { Header = Strings.Toolbar_NewConnection, IsEnabled = writable };
		foreach (ConnectionType type in Types)
			create.Items.Add(Ui.MenuItem(TypeName(type), () => NewConnection(location, row.Folder, type)));
		items.Add(create);
		items.Add(new Separator());
		items.Add(Ui.MenuItem(Strings.Context_Rename, () => BeginRename(row), "F2", !Workspace.ReadOnly && (row.Kind == RowKind.Location || writable)));
		items.Add(Ui.MenuItem(Strings.Context_ShowInExplorer, () => Shell.ShowInExplorer(location.Library.FolderOnDisk(row.Folder)), enabled: location.Library.Exists));
		items.Add(new Separator());
		if (row.Kind == RowKind.Location)
			items.Add(Ui.MenuItem(Strings.Location_Remove, () => LocationActions.Remove(this, Workspace, location), enabled: !Workspace.ReadOnly));
		else
			items.Add(Ui.MenuItem(Strings.Context_DeleteFolder, () => DeleteFolder(location, row.Folder), enabled: writable));
	}

	// ====================================================================
	// Deleting, and what the libraries report
	// ====================================================================

	/// <summary>Deletes the selected connections, or the one selected folder, once the user agrees.</summary>
	private void DeleteSelected()
	{
		if (Workspace.ReadOnly) return;
		List<TreeRow> rows = [.. _tree.SelectedItems.OfType<TreeRow>()];
		List<TreeRow> connections = [.. rows.Where(r => r.Connection is not null)];
		if (connections.Count > 0)
		{
			if (!AskDelete(connections.Count == 1 ? Strings.Delete_One : Strings.Delete_Many, Strings.Delete_Note)) return;
			foreach (IGrouping<Location, TreeRow> group in connections.GroupBy(r => r.Location))
				group.Key.Library.Delete(group.Select(r => r.Connection!.Path));
		}
		else if (rows.Count == 1 && rows[0].Kind == RowKind.Location) ShowProblem(Strings.Problem_MainFolder);
		else if (rows.Count == 1) DeleteFolder(rows[0].Location, rows[0].Folder);
	}

	private void DeleteFolder(Location location, string folder)
	{
		if (location.Library.EmptyOnDisk(folder) is { } problem) OnProblem(problem);
		else if (AskDelete(Strings.Delete_FolderQuestion, Strings.Delete_FolderNote)) location.Library.DeleteFolder(folder);
	}

	private bool AskDelete(string question, string note) =>
		MessageDialog.Ask(this, question, note, MessageBoxImage.Warning, MessageBoxResult.Cancel,
			(Strings.Delete_Button, MessageBoxResult.OK), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)) == MessageBoxResult.OK;

	private void OnProblem(LibraryProblem problem) => ShowProblem(problem.Kind switch
	{
		ProblemKind.AlreadyExists => Strings.Problem_AlreadyExists,
		ProblemKind.FolderExists => Strings.Problem_FolderExists,
		ProblemKind.FolderNotEmpty => Strings.Problem_FolderNotEmpty,
		ProblemKind.FolderHasFiles => Strings.Problem_FolderHasFiles,
		ProblemKind.InUse => Strings.Problem_SessionOpen,
		ProblemKind.FolderInUse => Strings.Problem_FolderSessionOpen,
		ProblemKind.InvalidName => Strings.Problem_InvalidName,
		ProblemKind.Unreadable => Strings.Problem_Unreadable,
		_ => problem.Message,
	});

	private void ShowProblem(string text) =>
		MessageDialog.Show(this, text, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);

	// ====================================================================
	// The detail area and the session tabs
	// ====================================================================

	/// <summary>
	/// Shows what is selected: a folder's overview, the editor of one connection under its
	/// session card, or the summary of none or many.
	/// </summary>
	private void ShowDetail()
	{
		List<TreeRow> rows = [.. _tree.SelectedItems.OfType<TreeRow>()];
		if (rows.Count == 1 && rows[0].Connection is { } connection)
		{
			// The editor stays while the same connection stays selected, so a refresh of the tree
			// loses nothing typed into it; only the session card follows.
			if (_card is null || connection.Path != _shown?.Path)
			{
				_shown = connection;
				_card = new ContentControl { Focusable = false };
				DockPanel.SetDock(_card, Dock.Top);
				DockPanel panel = new();
				panel.Children.Add(_card);
				panel.Children.Add(EditorFor(rows[0].Location, connection));
				_detail.Content = panel;
			}
			_card.Content = SessionCard(connection);
			return;
		}
		_shown = null;
		_card = null;
		_detail.Content = rows.Count == 1
			? DetailViews.Folder(this, rows[0].Location, rows[0].Folder)
			: DetailViews.Empty(this, [.. rows.Select(r => r.Connection).OfType<Connection>()]);
	}

	/// <summary>The state of the connection's session, with what can be done about it, or null without one.</summary>
	private UIElement? SessionCard(Connection connection)
	{
		if (SessionManager.Shared.Find(connection.Path) is not { } session) return null;
		StackPanel buttons = new() { Orientation = Orientation.Horizontal };
		// The session's own buttons, for a session that ended, act here as they do in its tab.
		foreach (Button button in session.CardButtons)
			buttons.Children.Add(CardButton(button.Content, button.Style, () => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));
		if (session.CardButtons.Count == 0)
		{
			buttons.Children.Add(CardButton(Strings.Context_ShowSession, null, () => SessionManager.Shared.Show(session.Path)));
			buttons.Children.Add(CardButton(Strings.Context_Disconnect, null, () => SessionManager.Shared.Disconnect(session.Path)));
		}
		string status = session.Phase switch
		{
			SessionPhase.Connecting => Strings.Status_Connecting,
			SessionPhase.Connected => Strings.Status_Connected,
			_ => session.Message,
		};
		Border card = FormKit.Card(FormKit.Row(status, buttons, width: double.NaN));
		card.Margin = new Thickness(24, 16, 24, 0);
		return card;
	}

	private static Button CardButton(object content, Style? style, Action click)
	{
		Button button = new() { Content = content, MinWidth = 100, Margin = new Thickness(4, 0, 4, 0), Style = style };
		button.Click += (_, _) => click();
		return button;
	}

	private void OnSessionsChanged()
	{
		SyncSessions();
		// The rows and the session card follow once the burst of changes that opening a session
		// makes has settled, and never inside the selection change that may have caused it.
		if (_rebuildQueued) return;
		_rebuildQueued = true;
		Dispatcher.BeginInvoke(() =>
		{
			_rebuildQueued = false;
			Rebuild();
		}, DispatcherPriority.Background);
	}

	/// <summary>One tab per open session, the active one selected; the details tab when none is active.</summary>
	private void SyncSessions()
	{
		SessionManager manager = SessionManager.Shared;
		_syncing = true;
		foreach (Session gone in _sessionTabs.Keys.Except(manager.Sessions).ToList())
		{
			_tabs.Items.Remove(_sessionTabs[gone].Tab);
			_pages.Children.Remove(_sessionTabs[gone].View);
			_sessionTabs.Remove(gone);
		}
		foreach (Session session in manager.Sessions)
		{
			if (!_sessionTabs.TryGetValue(session, out var page))
			{
				page = (new TabItem(), session.View);
				page.View.Visibility = Visibility.Hidden;
				_pages.Children.Add(page.View);
				_tabs.Items.Add(page.Tab);
				_sessionTabs[session] = page;
			}
			page.Tab.Header = TabHeader(session);
		}
		_tabs.Visibility = _sessionTabs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		_tabs.SelectedItem = manager.Active is { } active && _sessionTabs.TryGetValue(active, out var shown) ? shown.Tab : _detailsTab;
		_syncing = false;
		ShowPage();
	}

	private void OnTabChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!ReferenceEquals(e.OriginalSource, _tabs) || _syncing) return;
		Session? session = _sessionTabs.FirstOrDefault(p => ReferenceEquals(p.Value.Tab, _tabs.SelectedItem)).Key;
		SessionManager.Shared.Active = session!;
		ShowPage();
	}

	/// <summary>Shows the page of the selected tab; a session that comes into view is told so.</summary>
	private void ShowPage()
	{
		_detail.Visibility = _tabs.SelectedItem == _detailsTab ? Visibility.Visible : Visibility.Collapsed;
		foreach ((Session session, (TabItem tab, FrameworkElement view)) in _sessionTabs)
		{
			bool was = view.Visibility == Visibility.Visible;
			bool shown = ReferenceEquals(tab, _tabs.SelectedItem);
			view.Visibility = shown ? Visibility.Visible : Visibility.Hidden;
			if (shown && !was) Dispatcher.BeginInvoke(session.Shown, DispatcherPriority.Input);
		}
	}

	private StackPanel TabHeader(Session session)
	{
		StackPanel header = new() { Orientation = Orientation.Horizontal, ToolTip = session.Host.Length > 0 ? session.Host : null };
		header.Children.Add(new ServerIcon(session.Connection.Kind, 16, SessionManager.Shared.State(session.Path)) { Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
		header.Children.Add(new TextBlock { Text = session.Connection.Name, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis });
		Button close = new() { Content = "\uE711", ToolTip = Strings.Tab_Close, Width = 22, Height = 22, FontSize = 10, Margin = new Thickness(6, 0, -4, 0) };
		close.SetResourceReference(StyleProperty, "GlyphButton");
		AutomationProperties.SetName(close, Strings.Tab_Close);
		close.Click += (_, _) => SessionManager.Shared.Disconnect(session.Path);
		header.Children.Add(close);
		header.ContextMenu = new ContextMenu { Items = { Ui.MenuItem(Strings.Tab_Close, () => SessionManager.Shared.Disconnect(session.Path)) } };
		return header;
	}
}
