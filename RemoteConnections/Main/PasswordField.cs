using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RemoteConnections.Foundation;
using RemoteConnections.Platform;
using RemoteConnections.Resources;

namespace RemoteConnections.Main;

/// <summary>
/// Password input: a masked box with eye-toggle, copy and delete actions.
/// Typing stores the secret in the credential store under <see cref="Key"/>; revealing and
/// copying are explicit user actions, and copies never enter clipboard history.
/// </summary>
public sealed class PasswordField : Grid
{
	private readonly PasswordBox _box;
	private readonly TextBlock _hint;
	private readonly TextBox _shown;
	private readonly Button _eye;
	private readonly Button _more;
	private string _key;

	/// <summary>Raised after the secret is stored or removed.</summary>
	public event Action? Saved;

	/// <summary>Raised on every keystroke, so the dialog can track typed-not-saved state.</summary>
	public event Action? Typing;

	public PasswordField()
	{
		_box = new PasswordBox();
		_hint = new TextBlock { Opacity = 0.5, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(11, 0, 0, 0) };
		_shown = new TextBox { IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"), Visibility = Visibility.Collapsed };
		_key = "";

		ColumnDefinitions.Add(new ColumnDefinition());
		ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		Grid box = new();
		box.Children.Add(_box);
		box.Children.Add(_hint);
		box.Children.Add(_shown);
		Children.Add(box);

		_eye = Glyph("\uE7B3", Strings.Password_Show);
		_eye.Click += (_, _) => Reveal(_shown.Visibility != Visibility.Visible);
		SetColumn(_eye, 1);
		Children.Add(_eye);

		_more = Glyph("\uE712", Strings.Password_More);
		_more.Click += (_, _) => OpenMenu();
		SetColumn(_more, 2);
		Children.Add(_more);

		AutomationProperties.SetName(_box, Strings.Editor_Password);
		_box.PasswordChanged += (_, _) =>
		{
			_hint.Visibility = _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			Typing?.Invoke();
		};
		_box.KeyDown += (_, e) =>
		{
			// Return saves now instead of riding along with the next OK press.
			if (e.Key == System.Windows.Input.Key.Enter) { SaveTyped(); e.Handled = true; }
		};
		_box.LostKeyboardFocus += (_, _) => SaveTyped();
		Refresh();
	}

	private static Button Glyph(string glyph, string name)
	{
		Button button = new() { Content = glyph, Margin = new Thickness(4, 0, 0, 0), ToolTip = name };
		button.SetResourceReference(StyleProperty, "GlyphButton");
		AutomationProperties.SetName(button, name);
		return button;
	}

	/// <summary>Credential key, or empty for an unsaved connection (typing then waits for OK).</summary>
	public string Key
	{
		get => _key;
		set
		{
			// Keys compare case-insensitively, so changing only the letter case keeps the field as
			// it is and does not clear typed text.
			if (string.Equals(_key, value, StringComparison.OrdinalIgnoreCase)) { return; }
			_key = value;
			Refresh();
		}
	}

	/// <summary>True when the store already holds a password under <see cref="Key"/>.</summary>
	public bool IsSaved { get; private set; }

	/// <summary>
	/// Typed text only counts as pending when there is a key to save it under; without a key it
	/// waits for the dialog's OK.
	/// </summary>
	internal bool HasTyped => _box.Password.Length > 0 && _key.Length > 0;
	internal void TypeOnly(string password) => _box.Password = password;
	internal string Hint => _hint.Text;

	private void Refresh()
	{
		// Clearing the box here means a successful save never leaves the secret in the masked box.
		_box.Clear();
		Reveal(false);
		// With an empty key nothing is looked up, so an unsaved connection always shows as not
		// saved.
		IsSaved = _key.Length > 0 && CredentialStore.Has(_key);
		_hint.Text = IsSaved ? Strings.Password_Saved : Strings.Password_NotSaved;
		_hint.Visibility = Visibility.Visible;
		_box.IsEnabled = _key.Length > 0;
		// Show and copy only make sense when a stored secret exists, so both buttons stay hidden
		// until then.
		_eye.Visibility = _more.Visibility = IsSaved ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>Test seam: type a password and save it exactly like the user would.</summary>
	internal void Type(string password)
	{
		_box.Password = password;
		SaveTyped();
	}

	internal void SaveTyped()
	{
		// An empty box never overwrites the stored secret; to remove it the user must use the
		// Remove action.
		if (_box.Password.Length == 0 || _key.Length == 0) { return; }
		if (!CredentialStore.Set(_key, _box.Password))
		{
			// A failed store still refreshes and raises Saved, so the typed text is dropped and
			// the warning is the only trace.
			MessageDialog.Show(Window.GetWindow(this), Strings.Password_SaveFailed, AppInfo.Name, image: MessageBoxImage.Warning);
		}
		Refresh();
		Saved?.Invoke();
	}

	private void Reveal(bool show)
	{
		// Revealing reads the stored secret, not the box, so it shows what is saved; with nothing
		// stored it falls back to the hidden state.
		if (show && CredentialStore.Password(_key) is { } actual)
		{
			_shown.Text = actual;
			_shown.Visibility = Visibility.Visible;
			_box.Visibility = _hint.Visibility = Visibility.Collapsed;
			_eye.Content = "\uED1A";
			_eye.ToolTip = Strings.Password_Hide;
			return;
		}
		// Blanking the text keeps the secret out of the read-only box once it is hidden again.
		_shown.Text = "";
		_shown.Visibility = Visibility.Collapsed;
		_box.Visibility = Visibility.Visible;
		_hint.Visibility = _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		_eye.Content = "\uE7B3";
		_eye.ToolTip = Strings.Password_Show;
	}

	internal ContextMenu Menu()
	{
		ContextMenu menu = new() { PlacementTarget = _more, Placement = PlacementMode.Bottom };
		menu.Items.Add(Ui.MenuItem(Strings.Password_Copy, () =>
		{
			// Nothing is copied when the store has no entry for the key.
			if (CredentialStore.Password(_key) is { } value) { PasswordClipboard.Copy(value); }
		}));
		menu.Items.Add(new Separator());
		menu.Items.Add(Ui.MenuItem(Strings.Password_Remove, Remove));
		return menu;
	}

	private void OpenMenu() => Menu().IsOpen = true;

	internal void Remove()
	{
		// Setting null deletes the entry; Refresh then hides the reveal and menu buttons.
		CredentialStore.Set(_key, null);
		Refresh();
		Saved?.Invoke();
	}
}

/// <summary>
/// Clipboard copy that honours the exclusion hint, so Win+V history, roaming and another
/// process's clipboard watcher never see the secret, and that clears it after a short delay.
/// </summary>
internal static class PasswordClipboard
{
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern uint GetClipboardSequenceNumber();

	public static void Copy(string password)
	{
		DataObject data = new();
		data.SetText(password);
		// The exclusion format is set alongside the text, so clipboard monitors are asked to skip
		// this content.
		data.SetData("ExcludeClipboardContentFromMonitorProcessing", new System.IO.MemoryStream(new byte[4]));
		data.SetData("CanIncludeInClipboardHistory", new System.IO.MemoryStream(BitConverter.GetBytes(0)));
		data.SetData("CanUploadToCloudClipboard", new System.IO.MemoryStream(BitConverter.GetBytes(0)));
		try
		{
			// The copy can be refused while another app holds the clipboard.
			Clipboard.SetDataObject(data, true);
		}
		catch (System.Runtime.InteropServices.COMException)
		{
			return;
		}
		// The sequence number taken right after the copy lets the timer tell whether anything was
		// copied since.
		uint sequence = GetClipboardSequenceNumber();
		System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(60) };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			// If the user copied something else in the meantime, it is left alone instead of being
			// wiped.
			if (GetClipboardSequenceNumber() != sequence) { return; }
			// Clearing can fail while another app holds the clipboard; the secret then stays until
			// overwritten.
			try { Clipboard.Clear(); } catch (System.Runtime.InteropServices.COMException) { }
		};
		timer.Start();
	}
}
