using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Sessions.Terminal;
using GlobalStrings = RemoteConnections.Resources.Strings;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace RemoteConnections.Settings;

/// <summary>The Connections, Sessions and Users pages.</summary>
internal sealed partial class SettingsPages
{
    FrameworkElement ConnectionsPage()
    {
        Preferences preferences = Preferences.Shared;

        // Who a connection is made as and where it is filed, when it is being added rather than
        // edited - so these are the defaults the editor opens with, not a replacement for them.
        var user = new ComboBox { Width = 300 };
        var folder = new ComboBox { Width = 300 };

        // Clearing and refilling raises SelectionChanged, which would write a passing selection
        // back over the setting this page is showing. The flag is what stops that echo.
        bool filling = false;

        FillNewConnection = () =>
        {
            filling = true;
            try
            {
                user.Items.Clear();
                user.Items.Add(new ComboBoxItem
                    { Content = GlobalStrings.Editor_UserNone, Tag = "" });
                // The list is passed the current default, presumably so a default no connection
                // uses still appears.
                foreach (string name in _workspace.Users(preferences.DefaultUser))
                    user.Items.Add(new ComboBoxItem { Content = name, Tag = name });
                // The separator has no Tag, and the "Other user" entry is reached only through it.
                user.Items.Add(new Separator());
                user.Items.Add(new ComboBoxItem { Content = GlobalStrings.Editor_OtherUser, Tag = OtherUser });
                // A default that matches no item leaves the box unselected.
                user.SelectedItem = user.Items.OfType<ComboBoxItem>()
                                        .FirstOrDefault(i => i.Tag is string t && t == preferences.DefaultUser);

                folder.Items.Clear();
                folder.Items.Add(new ComboBoxItem { Content = GlobalStrings.Settings_FirstFolder, Tag = "" });
                foreach (Location item in _workspace.Locations.Where(l => l.Library.Exists))
                {
                    folder.Items.Add(new ComboBoxItem
                        { Content = item.Name, Tag = item.Root + "|", FontWeight = FontWeights.SemiBold });
                    foreach (string name in item.Library.Folders)
                    {
                        folder.Items.Add(new ComboBoxItem
                        {
                            Content = item.Name + " / " + FolderPaths.Display(name),
                            Tag = item.Root + "|" + name
                        });
                    }
                }

                // Folders are unique per location, not workspace-wide, hence the location's root in the tag.
                folder.SelectedItem = folder.Items.OfType<ComboBoxItem>()
                                            .FirstOrDefault(i => i.Tag is string t
                                                && t.Equals(preferences.DefaultFolder, StringComparison.OrdinalIgnoreCase))
                                   ?? folder.Items[0];
            }
            finally { filling = false; }
        };
        // Runs before the handlers are attached, so this first fill cannot write preferences.
        FillNewConnection();

        user.SelectionChanged += (_, _) =>
        {
            // Also skips the separator and the moment the list is empty.
            if (filling || user.SelectedItem is not ComboBoxItem item) return;

            // A sentinel tag nobody could type, so the real name never needs escaping.
            if (item.Tag == OtherUser)
            {
                // Deferred so the dialog opens once the selection change has finished.
                _owner.Dispatcher.BeginInvoke(() =>
                {
                    string? name = InputDialog.Ask(_owner, GlobalStrings.OtherUser_Title,
                                                   GlobalStrings.OtherUser_Message,
                                                   GlobalStrings.OtherUser_Placeholder,
                                                   GlobalStrings.OtherUser_Use);
                    // Cancelling or entering nothing keeps the old default; the refill then drops
                    // "Other user" as the selection.
                    if (name is { Length: > 0 }) preferences.DefaultUser = name;
                    FillNewConnection();
                });
                return;
            }
            // Choosing "none" stores an empty string, not null.
            preferences.DefaultUser = item.Tag as string ?? "";
        };
        folder.SelectionChanged += (_, _) =>
        {
            if (filling || folder.SelectedItem is not ComboBoxItem item) return;
            if (item.Tag is string value) preferences.DefaultFolder = value;
        };

        AutomationProperties.SetName(user, GlobalStrings.Editor_User);
        AutomationProperties.SetName(folder, GlobalStrings.Editor_Folder);

        NewConnectionUser = user;
        NewConnectionFolder = folder;

        return SettingsParts.Page(
            FormKit.Header(GlobalStrings.Settings_NewConnections),
            FormKit.Card(FormKit.Row(GlobalStrings.Editor_User, user, width: 300),
                         FormKit.Row(GlobalStrings.Editor_Folder, folder, width: 300)),
            FormKit.Footer(GlobalStrings.Settings_NewConnectionsNote),

            FormKit.Header(GlobalStrings.Settings_NewDisplay),
            FormKit.Card(FormKit.Row(GlobalStrings.Editor_FullScreen, FormKit.Switch(nameof(Preferences.NewFullScreen)), width: 300),
                         FormKit.Row(GlobalStrings.Editor_FitResolution, FormKit.Switch(nameof(Preferences.NewDynamicResolution)), width: 300)),

            FormKit.Header(GlobalStrings.Settings_NewSharing),
            FormKit.Card(FormKit.Row(GlobalStrings.Editor_Clipboard, FormKit.Switch(nameof(Preferences.NewClipboard)), width: 300),
                         FormKit.Row(GlobalStrings.Editor_SharedFolder, FormKit.Switch(nameof(Preferences.NewSharedFolder)), width: 300)));
    }

    FrameworkElement SessionsPage()
    {
        Preferences preferences = Preferences.Shared;

        // The stored value is the index 0, 1 or 2 in this order, so reordering changes what saved
        // settings mean.
        var keys = Choice(new[]
        {
            (GlobalStrings.Settings_KeysHere, 0),
            (GlobalStrings.Settings_KeysServer, 1),
            (GlobalStrings.Settings_KeysFullScreen, 2),
        }, preferences.KeyboardHook, value => preferences.KeyboardHook = value, width: 280);

        // Shown off and disabled; it writes no preference.
        var unicode = FormKit.Switch();
        unicode.IsChecked = false;
        unicode.IsEnabled = false;

        var folderText = Ui.Secondary("", 13);
        folderText.TextTrimming = TextTrimming.CharacterEllipsis;
        folderText.VerticalAlignment = VerticalAlignment.Center;
        void showFolder()
        {
            // With no shared folder set and no default, a placeholder text is shown.
            folderText.Text = preferences.SharedFolderOrDefault ?? GlobalStrings.Settings_NoFolder;
        }
        showFolder();

        var choose = Button(GlobalStrings.Settings_ChangeFolder, () =>
        {
            string? folder = Dialogs.ChooseFolder(_owner, GlobalStrings.Settings_SharedFolderTitle,
                                                  preferences.SharedFolderOrDefault);
            // A cancelled dialog leaves the setting unchanged.
            if (folder is null) return;
            preferences.SharedFolder = folder;
            showFolder();
        });
        var folderRow = new DockPanel();
        DockPanel.SetDock(choose, Dock.Right);
        folderRow.Children.Add(choose);
        folderRow.Children.Add(folderText);
        SharedFolderText = folderText;

        // Sizes 9 through 24 points; a stored size outside that or fractional selects nothing.
        var textSize = Choice(
            Enumerable.Range(9, 16).Select(size => (string.Format(System.Globalization.CultureInfo.CurrentCulture, GlobalStrings.Settings_Points, size), (double)size)),
            preferences.TerminalTextSize, value => preferences.TerminalTextSize = value, width: 120);
        AutomationProperties.SetName(textSize, GlobalStrings.Settings_TextSize);

        return SettingsParts.Page(
            FormKit.Header(GlobalStrings.Settings_Keyboard),
            FormKit.Card(
                FormKit.Row(GlobalStrings.Settings_WindowsKeys, keys, GlobalStrings.Settings_WindowsKeysNote, width: 280),
                FormKit.Row(GlobalStrings.Settings_Unicode, unicode, GlobalStrings.Settings_UnicodeNote, width: 300)),

            FormKit.Header(GlobalStrings.Editor_Display),
            FormKit.Card(FormKit.Row(GlobalStrings.Settings_FullResolution,
                                     FormKit.Switch(nameof(Preferences.FullResolution)),
                                     GlobalStrings.Settings_FullResolutionNote, width: 300)),

            FormKit.Header(GlobalStrings.Settings_Sound),
            FormKit.Card(FormKit.Row(GlobalStrings.Settings_PlaySound, FormKit.Switch(nameof(Preferences.PlaySound)), width: 300)),

            FormKit.Header(GlobalStrings.Settings_SharedFolder),
            FormKit.Card(FormKit.Row(GlobalStrings.Editor_Folder, folderRow, width: 380)),
            FormKit.Footer(GlobalStrings.Settings_SharedFolderNote),

            FormKit.Header(GlobalStrings.Settings_Terminal),
            FormKit.Card(FormKit.Row(GlobalStrings.Settings_TextSize, textSize, width: 120)),
            FormKit.Footer(string.Format(System.Globalization.CultureInfo.CurrentCulture, GlobalStrings.Settings_TerminalNote, TerminalView.Family.Source)));
    }

    /// <summary>The users found in connections, with the name, password and usage count of the
    /// one selected.</summary>
    FrameworkElement UsersPage()
    {
        // Populated by FillUsers below.
        var user = new ComboBox { Width = 300 };
        // Hidden while no user is selected.
        var details = new StackPanel();
        var name = new TextBox { Width = 220 };
        var rename = new Button
        {
            Content = GlobalStrings.Settings_Rename, MinWidth = 80,
            Margin = new(8, 0, 0, 0), IsEnabled = false
        };
        var password = new PasswordField();
        var usedBy = Ui.Secondary("", 13);

        // Suppresses the SelectionChanged the refill raises while rebuilding the list.
        bool filling = false;

        // Empty when nothing is selected, which also covers an empty list.
        string selected() => (user.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        void refresh()
        {
            string value = selected();
            details.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            name.Text = value;
            // The password field follows the selected user's name.
            password.Key = value;
            int count = _workspace.ConnectionCount(value);
            usedBy.Text = CountText.Format(count, GlobalStrings.Folder_CountOne,
                                           GlobalStrings.Folder_Count);
        }

        // Selects the given user, or keeps the current one when given null, falling back to the
        // first.
        FillUsers = choose =>
        {
            // Captured before the refill, since clearing the list drops the selection.
            string keep = choose ?? selected();
            // Clearing and selecting below would otherwise call refresh mid-rebuild; refresh runs
            // once afterwards.
            filling = true;
            try
            {
                user.Items.Clear();
                foreach (string item in _workspace.Users(Preferences.Shared.DefaultUser))
                    user.Items.Add(new ComboBoxItem { Content = item, Tag = item });
                // Falls back to the first user, or to none when the list is empty.
                user.SelectedItem = user.Items.OfType<ComboBoxItem>()
                                      .FirstOrDefault(i => (string)i.Tag! == keep)
                                 ?? user.Items.OfType<ComboBoxItem>().FirstOrDefault();
            }
            finally { filling = false; }

            refresh();
        };
        user.SelectionChanged += (_, _) => { if (!filling) refresh(); };
        name.TextChanged += (_, _) =>
            rename.IsEnabled = name.Text.Trim().Length > 0 && name.Text.Trim() != selected();
        // Enter is honoured only when the button would be, so the same rules apply.
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter && rename.IsEnabled) RenameUser(selected(), name.Text); };
        rename.Click += (_, _) => RenameUser(selected(), name.Text);

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(name);
        nameRow.Children.Add(rename);

        AutomationProperties.SetName(name, GlobalStrings.Editor_Name);
        AutomationProperties.SetName(user, GlobalStrings.Editor_User);

        details.Children.Add(FormKit.Card(
            FormKit.Row(GlobalStrings.Editor_Name, nameRow, width: 320),
            FormKit.Row(GlobalStrings.Editor_Password, password, width: 300),
            FormKit.Row(GlobalStrings.Settings_UsedBy, usedBy, width: 300)));
        details.Children.Add(FormKit.Footer(GlobalStrings.Settings_UsersNote));

        UsersChoice = user;
        UserName = name;
        UserPassword = password;

        // Fills the list after all handlers are attached and sets the details for the first user.
        FillUsers(null);

        return SettingsParts.Page(
            FormKit.Card(FormKit.Row(GlobalStrings.Editor_User, user, width: 300)),
            FormKit.Footer(GlobalStrings.Settings_UsersFromConnections),
            new Border { Height = 16 },
            details);
    }

    /// <summary>Renames a user in every connection that uses it, after asking.</summary>
    internal void RenameUser(string oldName, string newName)
    {
        newName = newName.Trim();
        // Blank names and no-op renames return without asking.
        if (oldName.Length == 0 || newName.Length == 0 || newName == oldName) return;

        int count = _workspace.ConnectionCount(oldName);
        string question = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                        GlobalStrings.Settings_RenameQuestion, oldName);
        string note = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    count == 1 ? GlobalStrings.Settings_RenameNoteOne : GlobalStrings.Settings_RenameNote,
                                    count, newName);
        if (MessageDialog.Ask(_owner, question, note, MessageBoxImage.Question, MessageBoxResult.OK,
                new (string, MessageBoxResult)[]
                {
                    (GlobalStrings.Settings_Rename, MessageBoxResult.OK),
                    (GlobalStrings.Dialog_Cancel,   MessageBoxResult.Cancel),
                }) != MessageBoxResult.OK)
            return;

        // The workspace change raises Changed, which refills with the current selection; the call
        // after then selects the new name.
        _workspace.RenameUser(oldName, newName);
        FillUsers?.Invoke(newName);
    }

    /// <summary>Opens the Users page with the given user selected.</summary>
    internal void ChooseUser(string user)
    {
        // Selecting first builds the page if needed, so FillUsers is set before it is called.
        Select(SettingsSection.Users);
        FillUsers?.Invoke(user);
    }

    internal ComboBox? LanguageChoice { get; private set; }
    internal FrameworkElement? RestartRow { get; private set; }
    internal ComboBox? UsersChoice { get; private set; }
    internal TextBox? UserName { get; private set; }
    internal PasswordField? UserPassword { get; private set; }

    /// <summary>The new-connection user and folder combos.</summary>
    internal ComboBox? NewConnectionUser { get; private set; }
    internal ComboBox? NewConnectionFolder { get; private set; }
    internal TextBlock? SharedFolderText { get; private set; }
    internal FrameworkElement? PageContent => Panel.PageOf(Section.ToString());

    /// <summary>
    /// Compared by reference, so no typed string can equal it.
    /// </summary>
    static readonly object OtherUser = new();
}
