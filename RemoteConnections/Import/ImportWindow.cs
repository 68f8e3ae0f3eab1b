using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteConnections.Core;
using RemoteConnections.Core.Import;
using RemoteConnections.Files;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Sessions;
using RemoteConnections.Sessions.Terminal;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Import;

/// <summary>
/// Brings connections in from other programs' files: shows what the files hold, lets the user
/// pick the entries and the location and folder they go to, and writes them there.
/// </summary>
internal sealed class ImportWindow : Window
{
	private readonly ImportSet _set;
	/// <summary>Every connection the workspace already has, which entries are marked against.</summary>
	private readonly IReadOnlyList<ConnectionIdentity> _existing;
	private readonly StackPanel _notes = new();
	private readonly StackPanel _list = new() { Margin = new Thickness(24, 4, 24, 12) };
	private readonly ComboBox _location = new() { MinWidth = 160 };
	private readonly ComboBox _folder = new() { MinWidth = 160, Margin = new Thickness(8, 0, 0, 0) };
	private readonly CheckBox _all = new() { Content = ImportStrings.SelectAll, VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock _selected = Ui.Secondary("", 13);
	private readonly Button _import = new() { Content = ImportStrings.Button, MinWidth = 96, IsDefault = true };
	/// <summary>Each shown entry with its check box and the line that names its jump host.</summary>
	private readonly List<(ImportEntry Entry, CheckBox Box, TextBlock Jump)> _rows = [];
	// Set while the check boxes are changed from code, so their events don't answer themselves.
	private bool _filling;

	/// <summary>
	/// Imports from files the user chooses, or from the user's SSH configuration when
	/// <paramref name="sshConfig"/>; the window opens on <paramref name="location"/> and
	/// <paramref name="folder"/> as the target.
	/// </summary>
	public static void Show(Window owner, Workspace workspace, bool sshConfig, Location? location, string folder)
	{
		string home = SshTransport.Home;
		IReadOnlyList<string>? paths = sshConfig
			? [Path.Combine(home, ".ssh", "config")]
			: FileDialogs.ChooseFiles(owner, ImportStrings.Title);
		if (paths is not { Count: > 0 }) return;

		ImportSet set = ImportSet.Read(paths, home);
		// Files that gave nothing to pick from are only told about.
		if (set.Entries.Count == 0 && !set.IsLocked)
		{
			MessageDialog.Show(owner, string.Join(Environment.NewLine, set.Problems.Select(Problem)),
				ImportStrings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		Headless.Check(ImportStrings.Title);
		ImportWindow window = new(workspace, set, location, folder);
		if (WindowClosing.Owner(owner) is { } shown)
		{
			window.Owner = shown;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		window.ShowDialog();
	}

	private ImportWindow(Workspace workspace, ImportSet set, Location? location, string folder)
	{
		_set = set;
		_existing = ImportSet.Existing(workspace.Locations.Select(l => l.Library));

		SetResourceReference(StyleProperty, typeof(Window));
		Title = ImportStrings.Title;
		Width = 640;
		Height = 640;
		MinWidth = 520;
		MinHeight = 420;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		StackPanel top = new() { Margin = new Thickness(24, 20, 24, 8) };
		top.Children.Add(new TextBlock { Text = ImportStrings.Title, FontSize = 20, FontWeight = FontWeights.SemiBold });
		TextBlock sources = Ui.Secondary(string.Join(" · ", set.Formats.Select(FormatName)), 13);
		sources.ToolTip = string.Join(Environment.NewLine, set.Paths);
		top.Children.Add(sources);
		top.Children.Add(_notes);

		// The target: a location that exists, then one of its folders.
		foreach (Location each in workspace.Locations.Where(l => l.Library.Exists))
			_location.Items.Add(new ComboBoxItem { Content = each.Name, Tag = each });
		_location.SelectionChanged += (_, _) => FillFolders("");
		_folder.SelectionChanged += (_, _) => Changed();
		StackPanel target = new() { Orientation = Orientation.Horizontal };
		target.Children.Add(_location);
		target.Children.Add(_folder);
		AutomationProperties.SetName(_location, ImportStrings.Into);
		AutomationProperties.SetName(_folder, ImportStrings.Into);
		Border into = FormKit.Card(FormKit.Row(ImportStrings.Into, target, width: double.NaN));
		into.Margin = new Thickness(24, 0, 24, 12);

		_all.Click += (_, _) =>
		{
			foreach (ImportEntry entry in _set.Entries.Where(e => e.IsSupported)) entry.Selected = _all.IsChecked == true;
			Changed();
		};
		_selected.Margin = new Thickness(12, 0, 0, 0);
		_selected.VerticalAlignment = VerticalAlignment.Center;
		if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent) _import.Style = accent;
		_import.Click += (_, _) => Import();
		Button cancel = new() { Content = Strings.Dialog_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
		cancel.Click += (_, _) => WindowClosing.CloseSafely(this);

		DockPanel buttons = new() { LastChildFill = false };
		StackPanel right = new() { Orientation = Orientation.Horizontal };
		right.Children.Add(_import);
		right.Children.Add(cancel);
		DockPanel.SetDock(right, Dock.Right);
		buttons.Children.Add(right);
		buttons.Children.Add(_all);
		buttons.Children.Add(_selected);
		Border footer = new()
		{
			Child = buttons, Padding = new Thickness(24, 16, 24, 16),
			Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
		};

		DockPanel root = new();
		DockPanel.SetDock(top, Dock.Top);
		DockPanel.SetDock(footer, Dock.Bottom);
		DockPanel.SetDock(into, Dock.Bottom);
		root.Children.Add(top);
		root.Children.Add(footer);
		root.Children.Add(into);
		root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
		Content = root;

		// The location picked decides which connections jump hosts may point at, so it is chosen
		// before the defaults are.
		_filling = true;
		_location.SelectedItem = _location.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag == location)
			?? _location.Items.Cast<ComboBoxItem>().FirstOrDefault();
		FillFolders(folder);
		_filling = false;
		Prepare();
		// A file that hides even its list asks for its password straight away.
		Loaded += (_, _) => { if (_set.HidesConnections) Unlock(); };
	}

	private Location? Target => (_location.SelectedItem as ComboBoxItem)?.Tag as Location;
	private string TargetFolder => (_folder.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

	/// <summary>Marks what the workspace has already, picks the defaults and shows the entries.</summary>
	private void Prepare()
	{
		_set.MarkDuplicates(_existing);
		_set.SelectDefaults();
		_rows.Clear();
		_list.Children.Clear();
		foreach (ImportEntry entry in _set.Entries) _list.Children.Add(Row(entry));
		Changed();
	}

	/// <summary>The folders of the chosen location, its root first, with <paramref name="folder"/> chosen if it is there.</summary>
	private void FillFolders(string folder)
	{
		bool filling = _filling;
		_filling = true;
		_folder.Items.Clear();
		if (Target is { } location)
		{
			_folder.Items.Add(new ComboBoxItem { Content = location.Name, Tag = "" });
			foreach (string each in location.Library.Folders)
				_folder.Items.Add(new ComboBoxItem { Content = each, Tag = each });
			_folder.SelectedItem = _folder.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == folder) ?? _folder.Items[0];
			_set.InLocation = ImportSet.Existing(location.Library);
		}
		else _set.InLocation = [];
		_filling = filling;
		Changed();
	}

	private UIElement Row(ImportEntry entry)
	{
		Grid row = new() { Margin = new Thickness(0, 6, 0, 6) };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

		CheckBox box = new() { IsEnabled = entry.IsSupported, VerticalAlignment = VerticalAlignment.Center };
		AutomationProperties.SetName(box, entry.Name);
		box.Click += (_, _) =>
		{
			entry.Selected = box.IsChecked == true;
			Changed();
		};
		row.Children.Add(box);

		ServerIcon icon = new(ServerKinds.Guess(entry.Name, entry.Host, entry.Type ?? ConnectionType.Rdp), 28)
		{
			Margin = new Thickness(8, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(icon, 1);
		row.Children.Add(icon);

		StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(new TextBlock { Text = entry.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
		string address = (entry.User.Length > 0 ? entry.User + "@" : "") + entry.Host + (entry.Port > 0 ? ":" + entry.Port : "");
		text.Children.Add(Ui.Secondary(entry.Folder.Length > 0 ? $"{address} · {entry.Folder}" : address));
		// Why an entry starts unticked, or can't be ticked at all.
		string? note = !entry.IsSupported ? $"{ImportStrings.NotSupported} ({entry.SourceType})"
			: entry.Duplicate == ImportDuplicate.Existing ? ImportStrings.Existing
			: entry.Duplicate == ImportDuplicate.InFile ? ImportStrings.InFile
			: null;
		if (note is not null) text.Children.Add(Ui.Secondary(note));
		TextBlock jump = Ui.Secondary("");
		text.Children.Add(jump);
		Grid.SetColumn(text, 2);
		row.Children.Add(text);

		_rows.Add((entry, box, jump));
		return row;
	}

	/// <summary>Follows a change of the picks or the target: jump hosts, counts and notes.</summary>
	private void Changed()
	{
		if (_filling) return;
		_set.ResolveJumps();
		foreach ((ImportEntry entry, CheckBox box, TextBlock jump) in _rows)
		{
			box.IsChecked = entry.Selected;
			jump.Text = entry.JumpMissing ? ImportStrings.Format(ImportStrings.JumpHostMissing, entry.MissingHop!)
				: entry.JumpHostName is { } name ? $"{ImportStrings.JumpHost}: {name}" : "";
			jump.Visibility = jump.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			jump.SetResourceReference(TextBlock.ForegroundProperty,
				entry.JumpMissing ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush");
		}

		List<ImportEntry> supported = [.. _set.Entries.Where(e => e.IsSupported)];
		int selected = supported.Count(e => e.Selected);
		_all.IsChecked = supported.Count > 0 && selected == supported.Count;
		_all.IsEnabled = supported.Count > 0;
		_selected.Text = ImportStrings.Format(ImportStrings.Selected, selected);
		_import.IsEnabled = selected > 0 && Target is not null;

		_notes.Children.Clear();
		foreach (ImportProblem problem in _set.Problems) _notes.Children.Add(Note(Problem(problem), true));
		if (_set.IsLocked)
		{
			DockPanel locked = new() { Margin = new Thickness(0, 10, 0, 0) };
			Button unlock = new() { Content = ImportStrings.Unlock, MinWidth = 96, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
			unlock.Click += (_, _) => Unlock();
			DockPanel.SetDock(unlock, Dock.Right);
			locked.Children.Add(unlock);
			StackPanel says = new();
			says.Children.Add(new TextBlock { Text = ImportStrings.Locked, TextWrapping = TextWrapping.Wrap });
			says.Children.Add(Note(LockedPrompt, false));
			locked.Children.Add(says);
			_notes.Children.Add(locked);
		}
		else if (_set.EncryptedPasswords > 0)
			_notes.Children.Add(Note(ImportStrings.Format(ImportStrings.PasswordsEncrypted, _set.EncryptedPasswords), true));
		if (_set.ReadablePasswords > 0)
			_notes.Children.Add(Note(ImportStrings.Format(ImportStrings.PasswordsReadable, _set.ReadablePasswords), false));
	}

	/// <summary>What the password opens: the list itself, or only the passwords in it.</summary>
	private string LockedPrompt => _set.HidesConnections ? ImportStrings.LockedList
		: ImportStrings.Format(ImportStrings.PasswordsEncrypted, _set.EncryptedPasswords);

	/// <summary>Asks for the locked file's password until it opens or the user gives up.</summary>
	private void Unlock()
	{
		string prompt = LockedPrompt;
		while (SignInDialog.AskPassword(this, ImportStrings.Locked, prompt, false) is { } answer)
		{
			if (_set.Unlock(answer.Password))
			{
				// What the password opened is new to the list, so it is marked and picked afresh.
				Prepare();
				return;
			}
			prompt = ImportStrings.WrongPassword;
		}
	}

	/// <summary>Writes the picked entries into the target and says how it went.</summary>
	private void Import()
	{
		if (Target is not { } location) return;
		string folder = TargetFolder;
		ImportOutcome outcome = _set.Write(location.Root, folder, CredentialPasswords.Shared,
			Preferences.Shared.NewConnection(folder), Strings.Name_NewConnection);
		location.Library.Reload();

		List<string> lines = [ImportStrings.Format(ImportStrings.Done, outcome.Imported)];
		if (outcome.PasswordsSaved > 0) lines.Add(ImportStrings.Format(ImportStrings.DonePasswords, outcome.PasswordsSaved));
		lines.AddRange(outcome.Errors);
		MessageDialog.Show(this, string.Join(Environment.NewLine, lines), ImportStrings.Title, MessageBoxButton.OK,
			outcome.Errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
		// Nothing written leaves the window open, so another target can be tried.
		if (outcome.Imported > 0) WindowClosing.CloseSafely(this);
	}

	private static TextBlock Note(string text, bool warning)
	{
		TextBlock note = Ui.Secondary(text, 13);
		note.TextWrapping = TextWrapping.Wrap;
		note.TextTrimming = TextTrimming.None;
		note.Margin = new Thickness(0, 6, 0, 0);
		if (warning) note.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
		return note;
	}

	private static string Problem(ImportProblem problem) => ImportStrings.Format(problem.Kind switch
	{
		ImportProblemKind.Unreadable => ImportStrings.Unreadable,
		ImportProblemKind.NotRecognized => ImportStrings.NotRecognized,
		ImportProblemKind.Empty => ImportStrings.Empty,
		_ => ImportStrings.CannotDecrypt,
	}, Path.GetFileName(problem.Path));

	private static string FormatName(ImportFormat format) => format switch
	{
		ImportFormat.MRemoteNG => ImportStrings.FormatMRemoteNg,
		ImportFormat.RemoteDesktopManager => ImportStrings.FormatRdm,
		ImportFormat.RdpFile => ImportStrings.FormatRdp,
		_ => ImportStrings.FormatSshConfig,
	};
}
