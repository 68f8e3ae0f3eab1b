using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Sessions;
using RemoteConnections.Sessions.Terminal;
using RemoteConnections.Settings;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Main;

/// <summary>
/// The detail view of one selected connection: the fields its type uses, as its file holds them.
/// A switch or a list saves at once, a text box when it is left or on Return, and Save (Ctrl+S)
/// saves whatever is still pending. What the library refuses it reports through its Problem
/// event; ports and forwards it would not use are marked where they are typed.
/// </summary>
internal sealed class ConnectionEditor : ScrollViewer
{
	private static readonly object OtherUser = new();

	private readonly MainWindow _owner;
	private readonly Location _location;
	private readonly bool _readOnly;
	private Connection _connection;
	// The settings as last read or saved, and as the form holds them now; saving folds in only
	// what differs between the two.
	private ConnectionSettings _loaded;
	private ConnectionSettings _edited;
	// Set while the library writes, so the save that its problem dialog sets off by taking the
	// focus from a text box does not report the same problem again.
	private bool _saving;

	private readonly TextBlock _title;
	private readonly TextBox _name;
	private readonly PasswordField _password;
	private readonly Button _save;
	private readonly TextBlock _saved;
	private readonly Button _connect;
	private readonly StackPanel _forwards = new();

	public ConnectionEditor(MainWindow owner, Location location, Connection connection)
	{
		_owner = owner;
		_location = location;
		_connection = connection;
		ConnectionLibrary library = location.Library;
		_loaded = _edited = library.Settings(connection);
		string? unreadable = library.ReadError(connection);
		// An unreadable file is never written over, so its fields only show what could be read.
		_readOnly = owner.Workspace.ReadOnly || library.ReadOnly || unreadable is not null;
		ConnectionType type = connection.Type;
		Focusable = false;
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
		InputBindings.Add(new KeyBinding(new Command(Commit), Key.S, ModifierKeys.Control));

		// The title: the connection's icon and name, with saving and connecting beside it.
		_saved = FormKit.Secondary(Strings.Editor_Saved, 0, 0);
		_saved.VerticalAlignment = VerticalAlignment.Center;
		_saved.Visibility = Visibility.Collapsed;
		_save = new Button { Content = Strings.Editor_Save, ToolTip = Strings.Editor_SaveTip, MinWidth = 80, Margin = new Thickness(10, 0, 0, 0), IsEnabled = false };
		_save.Click += (_, _) => Commit();
		_connect = new Button { Content = Strings.Editor_Connect, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) };
		_connect.SetResourceReference(StyleProperty, "PillButton");
		ToolTipService.SetShowOnDisabled(_connect, true);
		_connect.Click += (_, _) =>
		{
			// Connecting opens what the file holds, so pending edits are saved first.
			Commit();
			_owner.Connect([_connection]);
		};
		StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		actions.Children.Add(_saved);
		actions.Children.Add(_save);
		actions.Children.Add(_connect);
		DockPanel top = new() { Margin = new Thickness(0, 0, 0, 4) };
		DockPanel.SetDock(actions, Dock.Right);
		top.Children.Add(actions);
		top.Children.Add(new ServerIcon(connection.Kind, 40) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
		_title = new TextBlock
		{
			Text = connection.Name, FontSize = 22, FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
		};
		top.Children.Add(_title);

		StackPanel page = new() { Margin = new Thickness(24, 16, 24, 24), MaxWidth = 760 };
		page.Children.Add(top);
		if (unreadable is not null) page.Children.Add(Caution(Strings.Editor_Unreadable));

		StackPanel form = new() { IsEnabled = !_readOnly };
		page.Children.Add(form);

		// The server: what every type names, then the options of its protocol.
		_name = Text(connection.Name, Strings.Editor_Name, text =>
		{
			_edited = _edited with { Name = text };
			// A name with nothing left once made a file name is the one the library refuses.
			return FolderPaths.SafeFileName(text).Length > 0;
		});
		_password = new PasswordField { Key = KeyOf(_loaded) };
		TextBox host = Text(_loaded.Host, Strings.Editor_Server, text => { _edited = _edited with { Host = text }; return true; });
		form.Children.Add(FormKit.Header(TypeHeading(type)));
		form.Children.Add(FormKit.Card(
			FormKit.Row(Strings.Editor_Name, _name.WithHint(Strings.Editor_NamePlaceholder)),
			FormKit.Row(Strings.Editor_Server, host.WithHint(Strings.Editor_ServerPlaceholder)),
			type == ConnectionType.Rdp ? null! : FormKit.Row(Strings.Editor_Port, PortBox()),
			FormKit.Row(Strings.Editor_User, type == ConnectionType.Rdp ? UserChoice() : UserBox(type), width: type == ConnectionType.Rdp ? double.NaN : 300),
			FormKit.Row(Strings.Editor_Password, _password),
			type is ConnectionType.Ssh or ConnectionType.Sftp or ConnectionType.Scp ? FormKit.Row(Strings.Editor_PrivateKey, KeyChoice(), width: 360) : null!,
			type is ConnectionType.Ssh or ConnectionType.Sftp or ConnectionType.Scp
				? FormKit.Row(Strings.Editor_Legacy, Toggle(_loaded.Legacy, (s, on) => s with { Legacy = on }), Strings.Editor_LegacyNote) : null!,
			type.IsFileTransfer()
				? FormKit.Row(Strings.Editor_StartFolder, Text(_loaded.RemotePath, Strings.Editor_StartFolder, text => { _edited = _edited with { RemotePath = text }; return true; })
					.WithHint(Strings.Editor_StartFolderPlaceholder)) : null!,
			type == ConnectionType.Ftp ? FormKit.Row(Strings.Editor_Tls, Toggle(_loaded.Tls, (s, on) => s with { Tls = on })) : null!,
			type == ConnectionType.Ftp ? FormKit.Row(Strings.Editor_Passive, Toggle(_loaded.Passive, (s, on) => s with { Passive = on })) : null!));
		if (TypeNote(type) is { } note) form.Children.Add(type == ConnectionType.Telnet ? Caution(note) : FormKit.Footer(note));

		if (type == ConnectionType.Rdp)
		{
			form.Children.Add(FormKit.Header(Strings.Editor_Display));
			form.Children.Add(FormKit.Card(
				FormKit.Row(Strings.Editor_FullScreen, Toggle(_loaded.FullScreen, (s, on) => s with { FullScreen = on })),
				FormKit.Row(Strings.Editor_FitResolution, Toggle(_loaded.DynamicResolution, (s, on) => s with { DynamicResolution = on }))));
			form.Children.Add(FormKit.Header(Strings.Editor_Sharing));
			form.Children.Add(FormKit.Card(
				FormKit.Row(Strings.Editor_Clipboard, Toggle(_loaded.Clipboard, (s, on) => s with { Clipboard = on })),
				FormKit.Row(Strings.Editor_SharedFolder, Toggle(_loaded.SharedFolder, (s, on) => s with { SharedFolder = on }))));
		}

		if (type == ConnectionType.Ssh)
		{
			form.Children.Add(FormKit.Header(Strings.Editor_PortForwards));
			form.Children.Add(_forwards);
			FillForwards();
			Button add = new() { Content = Strings.Editor_AddForward, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
			add.Click += (_, _) =>
			{
				_edited = _edited with { Forwards = _edited.Forwards.Add(new PortForward(PortForwardType.Local, 0)) };
				FillForwards();
				Commit();
			};
			form.Children.Add(add);
			form.Children.Add(FormKit.Footer(Strings.Editor_ForwardsNote));
		}

		form.Children.Add(FormKit.Header(Strings.Editor_ConnectThrough));
		form.Children.Add(FormKit.Card(
			type == ConnectionType.Rdp
				? FormKit.Row(Strings.Editor_Gateway, Text(_loaded.Gateway, Strings.Editor_Gateway, text => { _edited = _edited with { Gateway = text }; return true; })
					.WithHint(Strings.Editor_GatewayPlaceholder)) : null!,
			FormKit.Row(Strings.Editor_JumpHost, JumpChoice())));
		form.Children.Add(FormKit.Footer(Strings.Editor_JumpHostNote));

		Content = page;
		Edited();
	}

	// ====================================================================
	// Saving
	// ====================================================================

	private bool Pending => !_readOnly && (ConnectionSettings.Differs(_loaded, _edited) || Renamed);

	/// <summary>A name typed back to the file's own, or one that makes the same file name, is no rename.</summary>
	private bool Renamed => _edited.Name != _connection.Name && FolderPaths.SafeFileName(_edited.Name) != _connection.Name;

	/// <summary>
	/// Saves what the form changed onto what the file holds now, so options changed elsewhere
	/// meanwhile stay as they are.
	/// </summary>
	private void Commit()
	{
		if (!Pending || _saving) return;
		ConnectionLibrary library = _location.Library;
		bool renamed = Renamed;
		// Whether this editor is still the one shown, not left for another row the click chose.
		bool shown = IsVisible;
		ConnectionSettings settings = ConnectionSettings.Merge(_loaded, _edited, library.Settings(_connection))
			with { Name = renamed ? _edited.Name : _connection.Name };
		_saving = true;
		string? path = library.Save(settings, _connection);
		_saving = false;
		if (path is null)
		{
			// The library has said why through its Problem event. A refused name goes back to the
			// connection's own, and the other changes are saved without it.
			if (renamed)
			{
				_name.Text = _connection.Name;
				Commit();
			}
			return;
		}
		_connection = library.Find(path) ?? _connection;
		_loaded = _edited = settings with { Name = _connection.Name };
		_title.Text = _connection.Name;
		// A changed user or host files the password under another key.
		_password.Key = KeyOf(_loaded);
		Edited();
		_saved.Visibility = Visibility.Visible;
		// A rename gives the connection another file, which the tree selects again.
		if (renamed && shown) _owner.Reselect(_location, _connection);
	}

	/// <summary>After every change: what can be saved, and whether the connection can be opened.</summary>
	private void Edited()
	{
		_save.IsEnabled = Pending;
		_saved.Visibility = Visibility.Collapsed;
		string? reason = _edited.Host.Trim().Length == 0 ? Strings.Editor_NoServer : SessionManager.Shared.Unavailable(_connection.Type);
		_connect.IsEnabled = reason is null;
		_connect.ToolTip = reason;
	}

	// Keyed as the file stores user and host, without the blanks typed around them.
	private static string KeyOf(ConnectionSettings settings) => settings.HasPasswordKey ? settings.Cleaned().PasswordKey : "";

	// ====================================================================
	// Fields
	// ====================================================================

	/// <summary>
	/// A text box whose every change goes through <paramref name="changed"/>, which keeps the
	/// value and says whether it is accepted; leaving the box or Return saves.
	/// </summary>
	private TextBox Text(string value, string name, Func<string, bool> changed)
	{
		TextBox box = new() { Text = value };
		AutomationProperties.SetName(box, name);
		Refuse(box, !changed(value));
		box.TextChanged += (_, _) =>
		{
			Refuse(box, !changed(box.Text));
			Edited();
		};
		// Saving waits for the click that moved the focus, since a save fills the tree again.
		box.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(Commit);
		box.KeyDown += (_, e) =>
		{
			if (e.Key != Key.Enter) return;
			Commit();
			e.Handled = true;
		};
		return box;
	}

	/// <summary>Marks a value the connection would not use; it stays as typed.</summary>
	private static void Refuse(Control box, bool refused)
	{
		if (refused) box.SetResourceReference(Control.BorderBrushProperty, "SystemFillColorCriticalBrush");
		else box.ClearValue(Control.BorderBrushProperty);
	}

	private static TextBlock Caution(string text)
	{
		TextBlock block = FormKit.Footer(text);
		block.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
		return block;
	}

	private CheckBox Toggle(bool value, Func<ConnectionSettings, bool, ConnectionSettings> set)
	{
		CheckBox box = FormKit.Switch();
		box.IsChecked = value;
		box.Click += (_, _) =>
		{
			_edited = set(_edited, box.IsChecked == true);
			Commit();
		};
		return box;
	}

	private static int PortOf(string text) =>
		int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port) ? port : 0;

	private static string PortText(int port) => port == 0 ? "" : port.ToString(CultureInfo.InvariantCulture);

	/// <summary>A port outside 1 to 65535 is refused and not saved; the last good one stands.</summary>
	private TextBox PortBox()
	{
		TextBox box = Text(PortText(_loaded.Port), Strings.Editor_Port, text =>
		{
			int port = PortOf(text);
			if (!PortForward.IsPort(port)) return false;
			_edited = _edited with { Port = port };
			return true;
		});
		box.Width = 100;
		return box;
	}

	private Grid UserBox(ConnectionType type) =>
		Text(_loaded.User, Strings.Editor_User, text => { _edited = _edited with { User = text }; return true; })
			.WithHint(SignIns.UserHint(type));

	/// <summary>
	/// A Remote Desktop user: one of the users the connections name, none or another, beside the
	/// button to the Users page of Settings.
	/// </summary>
	private StackPanel UserChoice()
	{
		ComboBox user = new() { Width = 200 };
		AutomationProperties.SetName(user, Strings.Editor_User);
		// While the box is refilled, its selection events must not save the half-built list.
		bool filling = false;
		void Fill()
		{
			filling = true;
			user.Items.Clear();
			user.Items.Add(new ComboBoxItem { Content = Strings.Editor_UserNone, Tag = "" });
			foreach (string name in _owner.Workspace.Users(_edited.User.Trim()))
				user.Items.Add(new ComboBoxItem { Content = name, Tag = name });
			user.Items.Add(new Separator());
			user.Items.Add(new ComboBoxItem { Content = Strings.Editor_OtherUser, Tag = OtherUser });
			user.SelectedItem = user.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is string s && s == _edited.User.Trim());
			filling = false;
		}
		Fill();
		user.SelectionChanged += (_, _) =>
		{
			if (filling || user.SelectedItem is not ComboBoxItem item) return;
			if (ReferenceEquals(item.Tag, OtherUser))
			{
				// The box can't be refilled from its own selection event, so after it; a cancel
				// refills it too, back to the user the connection has.
				Dispatcher.BeginInvoke(() =>
				{
					if (InputDialog.Ask(_owner, Strings.OtherUser_Title, Strings.OtherUser_Message,
						Strings.OtherUser_Placeholder, Strings.OtherUser_Use) is { } other && other.Trim().Length > 0)
					{
						_edited = _edited with { User = other.Trim() };
						Commit();
					}
					Fill();
				});
				return;
			}
			_edited = _edited with { User = (string)item.Tag };
			Commit();
		};

		Button edit = new() { Content = Strings.Editor_EditUsers, Margin = new Thickness(8, 0, 0, 0) };
		edit.Click += (_, _) => _owner.ShowSettings(SettingsSection.Users, _edited.User.Trim().Length > 0 ? _edited.User.Trim() : null);
		StackPanel panel = new() { Orientation = Orientation.Horizontal };
		panel.Children.Add(user);
		panel.Children.Add(edit);
		return panel;
	}

	/// <summary>
	/// The private key: a path, "~/" under the home folder, chosen or typed; empty uses the keys
	/// of the .ssh folder.
	/// </summary>
	private StackPanel KeyChoice()
	{
		TextBlock missing = Caution(Strings.Editor_KeyNotHere);
		TextBox key = Text(_loaded.IdentityFile, Strings.Editor_PrivateKey, text =>
		{
			_edited = _edited with { IdentityFile = text };
			missing.Visibility = SshFile.KeyFileHere(text, SshTransport.Home) is { } file && !File.Exists(file)
				? Visibility.Visible : Visibility.Collapsed;
			return true;
		});
		Button choose = new() { Content = Strings.Editor_ChooseKey, Margin = new Thickness(4, 0, 0, 0) };
		choose.Click += (_, _) =>
		{
			Headless.Check(Strings.Editor_ChooseKeyTitle);
			OpenFileDialog dialog = new() { Title = Strings.Editor_ChooseKeyTitle, CheckFileExists = true };
			string folder = Path.Combine(SshTransport.Home, ".ssh");
			if (Directory.Exists(folder)) dialog.InitialDirectory = folder;
			if (dialog.ShowDialog(WindowClosing.Owner(_owner)) != true) return;
			key.Text = SshFile.StoredKeyPath(dialog.FileName, SshTransport.Home);
			Commit();
		};
		Button clear = new() { Content = Strings.Editor_Clear, Margin = new Thickness(4, 0, 0, 0) };
		clear.Click += (_, _) =>
		{
			key.Text = "";
			Commit();
		};
		DockPanel line = new();
		DockPanel.SetDock(clear, Dock.Right);
		DockPanel.SetDock(choose, Dock.Right);
		line.Children.Add(clear);
		line.Children.Add(choose);
		line.Children.Add(key.WithHint(Strings.Editor_DefaultKeys));
		StackPanel panel = new();
		panel.Children.Add(line);
		panel.Children.Add(missing);
		return panel;
	}

	/// <summary>
	/// The SSH connections of the same location to go through, named by their reference from the
	/// location's root; one that can't be found stays listed, marked.
	/// </summary>
	private StackPanel JumpChoice()
	{
		string root = _location.Root;
		ComboBox jump = new() { Width = 300 };
		AutomationProperties.SetName(jump, Strings.Editor_JumpHost);
		jump.Items.Add(new ComboBoxItem { Content = Strings.Editor_UserNone, Tag = "" });
		foreach (Connection ssh in _location.Library.Connections.Where(c => c.Type == ConnectionType.Ssh
			&& !ConnectionLibrary.PathComparer.Equals(c.Path, _connection.Path)))
		{
			string reference = JumpHosts.Reference(root, ssh.Path);
			jump.Items.Add(new ComboBoxItem { Content = JumpHosts.DisplayName(reference), Tag = reference });
		}

		string current = _loaded.JumpHost.Trim();
		string? file = current.Length == 0 ? null : JumpHosts.FindFile(root, current);
		ComboBoxItem? chosen = jump.Items.OfType<ComboBoxItem>().FirstOrDefault(i => JumpHosts.Same((string)i.Tag, current))
			?? (file is null ? null : jump.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
				((string)i.Tag).Length > 0 && JumpHosts.FindFile(root, (string)i.Tag) is { } other && ConnectionLibrary.PathComparer.Equals(other, file)));
		TextBlock missing = Caution(Strings.Editor_JumpHostMissing);
		missing.Visibility = Visibility.Collapsed;
		if (chosen is null)
		{
			chosen = new ComboBoxItem { Content = JumpHosts.DisplayName(current), Tag = current };
			jump.Items.Add(chosen);
			missing.Visibility = Visibility.Visible;
			Refuse(jump, true);
		}
		jump.SelectedItem = chosen;
		jump.SelectionChanged += (_, _) =>
		{
			if (jump.SelectedItem is not ComboBoxItem { Tag: string reference }) return;
			bool found = reference.Length == 0 || JumpHosts.FindFile(root, reference) is not null;
			missing.Visibility = found ? Visibility.Collapsed : Visibility.Visible;
			Refuse(jump, !found);
			_edited = _edited with { JumpHost = reference };
			Commit();
		};
		StackPanel panel = new() { Width = 300 };
		panel.Children.Add(jump);
		panel.Children.Add(missing);
		return panel;
	}

	// ====================================================================
	// Port forwards
	// ====================================================================

	private void FillForwards()
	{
		_forwards.Children.Clear();
		for (int i = 0; i < _edited.Forwards.Count; i++)
		{
			Border card = ForwardCard(i);
			card.Margin = new Thickness(0, 0, 0, 8);
			_forwards.Children.Add(card);
		}
	}

	private void Change(int index, Func<PortForward, PortForward> change) =>
		_edited = _edited with { Forwards = _edited.Forwards.With(index, change(_edited.Forwards[index])) };

	/// <summary>
	/// One forward; the parts of it that an SSH session would refuse, by the rules of
	/// <see cref="PortForward.IsUsable"/>, are marked.
	/// </summary>
	private Border ForwardCard(int index)
	{
		PortForward forward = _edited.Forwards[index];
		bool dynamic = forward.Type == PortForwardType.Dynamic;

		ComboBox type = new() { Width = 160 };
		AutomationProperties.SetName(type, Strings.Editor_ForwardType);
		foreach ((string title, PortForwardType kind) in new[]
		{
			(Strings.Editor_ForwardLocal, PortForwardType.Local),
			(Strings.Editor_ForwardRemote, PortForwardType.Remote),
			(Strings.Editor_ForwardDynamic, PortForwardType.Dynamic),
		})
		{
			ComboBoxItem item = new() { Content = title, Tag = kind };
			type.Items.Add(item);
			if (kind == forward.Type) type.SelectedItem = item;
		}
		type.SelectionChanged += (_, _) =>
		{
			if (type.SelectedItem is not ComboBoxItem { Tag: PortForwardType kind }) return;
			Change(index, f => f with { Type = kind });
			// A dynamic forward has no destination, so the card is built again.
			Dispatcher.BeginInvoke(FillForwards);
			Commit();
		};
		Button remove = new() { Content = "\uE74D", ToolTip = Strings.Editor_RemoveForward, Margin = new Thickness(8, 0, 0, 0) };
		remove.SetResourceReference(StyleProperty, "GlyphButton");
		AutomationProperties.SetName(remove, Strings.Editor_RemoveForward);
		remove.Click += (_, _) =>
		{
			_edited = _edited with { Forwards = _edited.Forwards.RemoveAt(index) };
			FillForwards();
			Commit();
		};
		StackPanel head = new() { Orientation = Orientation.Horizontal };
		head.Children.Add(type);
		head.Children.Add(remove);

		TextBox listen = Text(PortText(forward.ListenPort), Strings.Editor_ForwardListenPort, text =>
		{
			int port = PortOf(text);
			Change(index, f => f with { ListenPort = port });
			return PortForward.IsPort(port);
		});
		listen.Width = 100;
		TextBox bind = Text(forward.BindAddress, Strings.Editor_ForwardBindAddress, text =>
		{
			Change(index, f => f with { BindAddress = text });
			return text.Trim().Length == 0 || PortForward.IsName(text.Trim());
		});
		TextBox destination = Text(forward.DestinationHost, Strings.Editor_ForwardDestination, text =>
		{
			Change(index, f => f with { DestinationHost = text });
			return dynamic || PortForward.IsName(text.Trim());
		});
		TextBox destinationPort = Text(PortText(forward.DestinationPort), Strings.Editor_ForwardDestinationPort, text =>
		{
			int port = PortOf(text);
			Change(index, f => f with { DestinationPort = port });
			return dynamic || PortForward.IsPort(port);
		});
		destinationPort.Width = 100;

		return FormKit.Card(
			FormKit.Row(Strings.Editor_ForwardType, head, width: double.NaN),
			FormKit.Row(Strings.Editor_ForwardListenPort, listen),
			FormKit.Row(Strings.Editor_ForwardBindAddress, bind),
			dynamic ? null! : FormKit.Row(Strings.Editor_ForwardDestination, destination),
			dynamic ? null! : FormKit.Row(Strings.Editor_ForwardDestinationPort, destinationPort));
	}

	// ====================================================================
	// What each type is
	// ====================================================================

	private static string TypeHeading(ConnectionType type) => type switch
	{
		ConnectionType.Ssh => Strings.Editor_Ssh,
		ConnectionType.Telnet => Strings.Editor_Telnet,
		ConnectionType.Vnc => Strings.Editor_Vnc,
		ConnectionType.Sftp or ConnectionType.Scp or ConnectionType.Ftp => Strings.Editor_FileTransfer,
		_ => Strings.NewConnection_RemoteDesktop,
	};

	private static string? TypeNote(ConnectionType type) => type switch
	{
		ConnectionType.Ssh => Strings.Editor_SshNote,
		ConnectionType.Telnet => Strings.Editor_TelnetNote,
		ConnectionType.Vnc => Strings.Editor_VncNote,
		ConnectionType.Sftp => Strings.Editor_SftpNote,
		ConnectionType.Scp => Strings.Editor_ScpNote,
		ConnectionType.Ftp => Strings.Editor_FtpNote,
		_ => null,
	};
}
