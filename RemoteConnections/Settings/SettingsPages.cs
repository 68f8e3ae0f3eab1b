using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Platform;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>
/// The settings pages: General, Connections, Sessions, Users and About, shown in the
/// shared <see cref="SettingsPanel"/>. Every control writes straight to
/// <see cref="Preferences"/>.
/// </summary>
public sealed class SettingsPages
{
    private readonly Window _owner;
    private readonly Workspace _workspace;
    private Action? FillLocations;
    private Action? FillNewConnection;
    private Action<string?>? FillUsers;

    public SettingsPages(Window owner, Workspace workspace)
    {
        _owner = owner;
        _workspace = workspace;

        // Each page is built only when its factory is called, which is why the refill actions
        // below may still be null.
        var pages = Enum.GetValues<SettingsSection>()
            .Select(section => new SettingsPage(section.ToString(), SectionTitle(section),
                Glyph(section), () => Build(section)))
            .ToList();

        // The logo beside the list, if it can be loaded.
        ImageSource? logo = null;
        try
        {
            logo = AppIcons.LogoSource(AppTheme.IsDark, 16, 32);
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException
                                       or InvalidOperationException)
        {
            // No logo: the panel falls back to its default.
        }

        // The panel binds to the shared preferences, so switch rows without their own source read
        // and write them directly.
        Panel = new SettingsPanel(pages, Strings.Common_Close, new CoffeeLink(), logo, "Connect", AppInfo.Version)
        {
            DataContext = Preferences.Shared,
        };

        // The pages' pickers hold copies of the locations and lists, so the workspace
        // tells them when something they copied has changed.
        _workspace.Changed += OnWorkspaceChanged;
    }

    /// <summary>
    /// The settings pane, with its pages in place.
    /// </summary>
    public SettingsPanel Panel { get; }

    /// <summary>
    /// Stops the pane listening. Call on close: a pane that stayed subscribed would keep
    /// this window reachable.
    /// </summary>
    internal void Detach() => _workspace.Changed -= OnWorkspaceChanged;

    /// <summary>
    /// Shows one of the sections.
    /// </summary>
    internal void Select(SettingsSection section) => Panel.Select(section.ToString());

    /// <summary>
    /// The section shown now, General if none can be told.
    /// </summary>
    internal SettingsSection Section =>
        Enum.TryParse(Panel.SelectedId, out SettingsSection section) ? section : SettingsSection.General;

    /// <summary>
    /// What the page shows now, which is the shown page's title.
    /// </summary>
    internal string Title => Panel.Title;

    /// <summary>
    /// Something the copies the pages hold was made from has changed: the built pages
    /// refill their lists; the ones not built yet have nothing to refill.
    /// </summary>
    private void OnWorkspaceChanged()
    {
        FillLocations?.Invoke();
        FillNewConnection?.Invoke();
        // Null keeps each user box on the user it shows now.
        FillUsers?.Invoke(null);
    }

    /// <summary>One of the sections' name, as each page's header says it.</summary>
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Strings.Settings_General,
        SettingsSection.Connections => Strings.Settings_Connections,
        SettingsSection.Sessions => Strings.Settings_Sessions,
        SettingsSection.Users => Strings.Settings_Users,
        _ => Strings.Settings_About
    };

    /// <summary>The section's icon in the icon font.</summary>
    private static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General => "\uE713",     // Settings
        SettingsSection.Connections => "\uE7F4", // ReviewSolid
        SettingsSection.Sessions => "\uE737",    // Processing
        SettingsSection.Users => "\uE716",       // Contact
        _ => "\uE946"                            // Info
    };

    /// <summary>
    /// Builds one section's page, in <see cref="SettingsLook"/>'s look, then breaks any
    /// settings row that turned out too wide.
    /// </summary>
    private FrameworkElement Build(SettingsSection section)
    {
        // Kept for the whole build, so that every part made below, wrapping included, is made in
        // this look.
        using var _ = SettingsLook.Use();
        StackPanel page = section switch
        {
            SettingsSection.General => GeneralPage(),
            SettingsSection.Connections => ConnectionsPage(),
            SettingsSection.Sessions => SessionsPage(),
            SettingsSection.Users => UsersPage(),
            _ => AboutPage()
        };
        Space(page);
        // A row's value moving under its title is settled here, once the row exists.
        foreach (Grid row in Inside<Grid>(page).Where(g => g.MinHeight == SettingsParts.RowHeight).ToList())
        {
            // Rows that were made wrapping already, such as the locations' rows, come back
            // unchanged, because they now have row definitions.
            Wrapping(row);
        }
        return page;
    }

    /// <summary>
    /// A group that does not follow a heading gets a gap above it; one right under a
    /// heading stays where it is.
    /// </summary>
    private static void Space(Panel page)
    {
        // The loop starts at 1, so the first child never gets a gap. A group whose top margin is
        // already set keeps it.
        for (int i = 1; i < page.Children.Count; i++)
        {
            if (page.Children[i] is not Border { Margin.Top: 0 } group)
            {
                continue;
            }
            // A 13-point text block counts as a heading here.
            if (page.Children[i - 1] is TextBlock { FontSize: 13 })
            {
                continue;
            }
            group.Margin = new Thickness(0, SettingsParts.GroupGap, 0, 0);
        }
    }

    // -- General -----------------------------------------------------------

    /// <summary>
    /// The choices the settings' boxes show, as the box and a way to change.
    /// </summary>
    private static ComboBox Choice<T>(IEnumerable<(string Text, T Value)> items, T current,
                                      Action<T> chosen, double width = 240)
    {
        var box = new ComboBox {Width = width};
        foreach ((string text, T value) in items)
        {
            var item = new ComboBoxItem {Content = text, Tag = value};
            box.Items.Add(item);
            // With duplicate values, the last matching item ends up selected. If nothing matches,
            // the box starts with no selection.
            if (EqualityComparer<T>.Default.Equals(value, current))
            {
                box.SelectedItem = item;
            }
        }
        // The handler is attached only after the first selection is set, so filling the box never
        // writes the current value back to the preferences. Items whose Tag is not a T, such as a
        // separator, are never passed on.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is ComboBoxItem {Tag: T value})
            {
                chosen(value);
            }
        };
        return box;
    }

    /// <summary>
    /// A button at the edge of its row, inside the card's padding.
    /// </summary>
    private static Button Button(string title, Action click, double left = 8)
    {
        Button button = SettingsParts.Button(title, click);
        button.Margin = new Thickness(left, 0, 0, 0);
        return button;
    }

    private StackPanel GeneralPage()
    {
        Preferences preferences = Preferences.Shared;

        // Appearance: system, light or dark.
        ComboBox appearance = Choice(new[]
        {
            (Strings.Appearance_System, "system"),
            (Strings.Appearance_Light, "light"),
            (Strings.Appearance_Dark, "dark"),
        }, preferences.Appearance, value => preferences.Appearance = value, 200);
        AutomationProperties.SetName(appearance, Strings.Settings_Appearance);
        var appearanceChanged = new PropertyChangedEventHandler((_, e) =>
        {
            if (e.PropertyName != nameof(Preferences.Appearance))
            {
                return;
            }
            // Changed elsewhere too: show what is chosen.
            appearance.SelectedItem = appearance.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == preferences.Appearance);
        });
        preferences.PropertyChanged += appearanceChanged;
        // Preferences.Shared outlives this window, so the handler must come off when the window
        // closes, or it would keep the box alive.
        _owner.Closed += (_, _) => preferences.PropertyChanged -= appearanceChanged;

        // Language. A change waits for the restart: the box remembers what the app
        // started with, and the row under it restarts the app. Chosen back to where the
        // app started with, there is nothing pending.
        string startedWith = preferences.Language ?? "";

        // "" is "System": the culture Windows puts the app in, whatever that is.
        var languages = new List<(string, string)> {(Strings.Language_System, "")};
        languages.AddRange(AppLanguage.Languages.Select(l => (l.Label, l.Code)));
        var restart = SettingsParts.Row(Strings.Language_RestartNote, null,
            SettingsParts.Button(Strings.Language_RestartNow, () => App.Restart(_owner)));
        // The row is hidden until a choice differs from the language the app started with.
        restart.Visibility = Visibility.Collapsed;
        ComboBox language = Choice(languages, startedWith,
            chosen =>
            {
                // System is stored as null, never as an empty string.
                preferences.Language = chosen.Length > 0 ? chosen : null;
                // For example, started in one language, choosing another shows the row, and
                // choosing the starting one again hides it.
                restart.Visibility = chosen == startedWith ? Visibility.Collapsed : Visibility.Visible;
            }, 200);
        AutomationProperties.SetName(language, Strings.Language_Label);
        LanguageChoice = language;
        RestartRow = restart;

        // Locations, rebuilt whenever the list changes.
        var locations = new ContentControl {Focusable = false};
        FillLocations = () =>
        {
            var rows = new List<UIElement>();
            foreach (Location location in _workspace.Locations)
            {
                var buttons = new StackPanel {Orientation = System.Windows.Controls.Orientation.Horizontal};
                buttons.Children.Add(Button(Strings.Context_ShowInExplorer,
                    () => Shell.ShowInExplorer(location.Root), 0));
                buttons.Children.Add(Button(Strings.Settings_RemoveLocation,
                    () => LocationActions.Remove(_owner, _workspace, location)));

                // A location whose library is gone stays listed, so it can still be removed, with
                // its root marked as missing.
                string note = location.Library.Exists ? location.Root : location.Root + " (" + Strings.Location_Missing + ")";
                rows.Add(Wrapping(SettingsParts.Row(location.Name, note, buttons)));
            }
            // The Add button is added after this, so an empty list still shows the placeholder
            // above the button.
            if (rows.Count == 0)
            {
                rows.Add(SettingsParts.Row(Strings.Settings_NoLocations, Strings.Location_ChooseText, null));
            }
            var add = SettingsParts.Button(Strings.Menu_AddLocation,
                () => LocationActions.Add(_owner, _workspace));
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new Thickness(0, 8, 0, 8);
            rows.Add(add);
            locations.Content = SettingsParts.Card(rows.ToArray());
        };
        FillLocations();

        StackPanel page = SettingsParts.Page(
            SettingsParts.Card(
                SettingsParts.Row(Strings.Settings_Appearance, null, appearance),
                SettingsParts.Row(Strings.Language_Label, null, language),
                restart));

        // Settings sync, above the locations, where it is set up.
        if (App.SettingsSync is {} sync)
        {
            foreach (UIElement element in SettingsSyncSection.Build(_owner, sync))
            {
                page.Children.Add(element);
            }
        }

        page.Children.Add(SettingsParts.GroupTitle(Strings.Settings_Locations));

        page.Children.Add(locations);
        page.Children.Add(SettingsParts.Note(Strings.Settings_LocationsNote));

        // The review ask and the update settings.
        page.Children.Add(SettingsKit.Card(RemoteConnections.Direct.ReviewWindow.SettingsRow()));
        // A null updater adds nothing, and null elements are skipped.
        foreach (UIElement element in RemoteConnections.Direct.DirectApp.Updates?.SettingsSection()
                                      ?? Array.Empty<UIElement>())
        {
            if (element is not null)
            {
                page.Children.Add(element);
            }
        }

        // The install count, with its note.
        page.Children.Add(SettingsKit.Card(
            SettingsKit.SwitchRow(Strings.Settings_CountInstallation, nameof(Preferences.CountInstallation))));
        page.Children.Add(SettingsKit.Footer(Strings.Settings_CountInstallationNote));
        // Null elements are skipped.
        foreach (UIElement element in RemoteConnections.Direct.InstallationIdSettings.Section())
        {
            if (element is not null)
            {
                page.Children.Add(element);
            }
        }
        return page;
    }

    /// <summary>
    /// Lets a settings row whose title and value do not fit side by side put the value
    /// under the title.
    /// <para>
    /// A row that already has rows of its own, or whose value is an icon, is left alone.
    /// Once set up, the row checks again whenever its size changes, so the value goes
    /// back beside the title when the width grows enough.
    /// </para>
    /// </summary>
    private static Grid Wrapping(Grid row)
    {
        // The value must be the second of exactly two children in a two-column grid with no rows
        // yet. Any other shape keeps its layout.
        if (row.RowDefinitions.Count > 0 || row.ColumnDefinitions.Count != 2 || row.Children.Count != 2
            || row.Children[1] is not FrameworkElement control)
        {
            return row;
        }
        // An icon in the value's place stays where it is.
        if (control is TextBlock {FontFamily: var family}
            && ReferenceEquals(family, SettingsPanel.IconFont))
        {
            return row;
        }

        void Flip()
        {
            // Only the value's natural size is wanted here.
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // With no width yet, the value stays beside the title.
            bool tall = row.ActualWidth > 0
                        && control.DesiredSize.Width + 160 > row.ActualWidth;
            Grid.SetRow(control, tall ? 1 : 0);
            Grid.SetColumn(control, tall ? 0 : 1);
            Grid.SetColumnSpan(control, tall ? 2 : 1);
            control.HorizontalAlignment = tall ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            control.Margin = tall
                ? new Thickness(0, 0, 0, 8)
                : new Thickness(0, 8, 0, 8);
        }
        // Two auto rows: the title stays in row 0, and the value drops to row 1 when it does not
        // fit.
        row.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
        row.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
        // Flip runs only on a size change, so until the first layout the value stays beside the
        // title.
        row.SizeChanged += (_, _) => Flip();
        return row;
    }

    /// <summary>This and its logical descendants, this first.</summary>
    private static IEnumerable<T> Inside<T>(DependencyObject root)
        where T : DependencyObject
    {
        if (root is T own)
        {
            yield return own;
        }
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (T found in Inside<T>(child))
            {
                yield return found;
            }
        }
    }

    // -- Connections ---------------------------------------------------------

    private StackPanel ConnectionsPage()
    {
        Preferences preferences = Preferences.Shared;

        // "New Connections": the default user and folder, refilled whenever the
        // workspace changes.
        var user = new ComboBox {Width = 240};
        var folder = new ComboBox {Width = 240};
        // While the boxes are refilled, their selection events must not write the half-built lists
        // back to the preferences.
        bool filling = false;
        FillNewConnection = () =>
        {
            filling = true;
            try
            {
                user.Items.Clear();
                user.Items.Add(new ComboBoxItem {Content = Strings.Editor_UserNone, Tag = ""});
                foreach (string u in _workspace.Users(Preferences.Shared.DefaultUser))
                {
                    user.Items.Add(new ComboBoxItem {Content = u, Tag = u});
                }
                user.Items.Add(new Separator());
                // The Tag is a private object compared by reference, so no user name can ever be
                // taken for this entry.
                user.Items.Add(new ComboBoxItem {Content = Strings.Editor_OtherUser, Tag = OtherUser});
                // If the stored default user is not in the list, the box shows no selection.
                user.SelectedItem = user.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag is string s && s == preferences.DefaultUser);

                folder.Items.Clear();
                folder.Items.Add(new ComboBoxItem {Content = Strings.Settings_FirstFolder, Tag = ""});
                // Only locations whose library exists offer folders.
                foreach (Location location in _workspace.Locations.Where(l => l.Library.Exists))
                {
                    // Location-qualified, as everywhere a folder is stored.
                    folder.Items.Add(new ComboBoxItem
                    {
                        Content = location.Name,
                        Tag = location.Root + '|',
                        FontWeight = FontWeights.SemiBold
                    });
                    foreach (string path in location.Library.Folders)
                    {
                        folder.Items.Add(new ComboBoxItem
                        {
                            Content = location.Name + " / " + FolderPaths.Display(path),
                            Tag = location.Root + '|' + path
                        });
                    }
                }
                // A stored folder that is no longer listed, or that is empty, falls back to the
                // first-folder entry. The match ignores case.
                folder.SelectedItem = folder.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
                                          i.Tag is string s && s.Equals(preferences.DefaultFolder, StringComparison.OrdinalIgnoreCase))
                                      ?? folder.Items[0];
            }
            finally
            {
                filling = false;
            }
        };
        FillNewConnection();
        user.SelectionChanged += (_, _) =>
        {
            if (filling || user.SelectedItem is not ComboBoxItem item)
            {
                // Ignored while filling, or when the selection is not an item.
                return;
            }
            if (ReferenceEquals(item.Tag, OtherUser))
            {
                // The box cannot be refilled from its own selection event, so after the
                // event.
                _owner.Dispatcher.BeginInvoke(() =>
                {
                    string? other = InputDialog.Ask(_owner, Strings.OtherUser_Title, Strings.OtherUser_Message,
                        Strings.OtherUser_Placeholder, Strings.OtherUser_Use);
                    if (other is {Length: > 0})
                    {
                        preferences.DefaultUser = other;
                    }
                    // The refill runs even after a cancel or an empty answer, so the box goes back
                    // to the stored default user instead of staying on this entry.
                    FillNewConnection();
                });
                return;
            }
            // The none entry stores an empty string.
            preferences.DefaultUser = item.Tag as string ?? "";
        };
        folder.SelectionChanged += (_, _) =>
        {
            if (filling)
            {
                return;
            }
            if (folder.SelectedItem is ComboBoxItem {Tag: string path})
            {
                // The stored value is the location-qualified tag, not the text shown.
                preferences.DefaultFolder = path;
            }
        };
        // The boxes have no text of their own on the row, so they need their names.
        AutomationProperties.SetName(user, Strings.Editor_User);
        AutomationProperties.SetName(folder, Strings.Editor_Folder);
        NewConnectionUser = user;
        NewConnectionFolder = folder;

        return SettingsParts.Page(
            FormKit.Header(Strings.Settings_NewConnections),
            FormKit.Card(
                FormKit.Row(Strings.Editor_User, user, width: 300),
                FormKit.Row(Strings.Editor_Folder, folder, width: 300)),
            FormKit.Footer(Strings.Settings_NewConnectionsNote),
            FormKit.Header(Strings.Settings_NewDisplay),
            FormKit.Card(
                FormKit.Row(Strings.Editor_FullScreen, FormKit.Switch(nameof(Preferences.NewFullScreen)), width: 300),
                FormKit.Row(Strings.Editor_FitResolution, FormKit.Switch(nameof(Preferences.NewDynamicResolution)), width: 300)),
            FormKit.Header(Strings.Settings_NewSharing),
            FormKit.Card(
                FormKit.Row(Strings.Editor_Clipboard, FormKit.Switch(nameof(Preferences.NewClipboard)), width: 300),
                FormKit.Row(Strings.Editor_SharedFolder, FormKit.Switch(nameof(Preferences.NewSharedFolder)), width: 300)));
    }

    // -- Sessions ------------------------------------------------------------

    private StackPanel SessionsPage()
    {
        Preferences preferences = Preferences.Shared;

        ComboBox keyboard = Choice(new[]
        {
            (Strings.Settings_KeysHere, 0),
            (Strings.Settings_KeysServer, 1),
            (Strings.Settings_KeysFullScreen, 2),
        }, preferences.KeyboardHook, value => preferences.KeyboardHook = value);
        // Unicode input shows as off and cannot be turned on here.
        var unicode = FormKit.Switch();
        unicode.IsChecked = false;
        unicode.IsEnabled = false;

        // The shared folder's path, or a note that none is set.
        var folderText = SettingsParts.Sub("");
        folderText.FontSize = 13;
        folderText.TextWrapping = TextWrapping.NoWrap;
        folderText.TextTrimming = TextTrimming.CharacterEllipsis;
        folderText.VerticalAlignment = VerticalAlignment.Center;
        folderText.Margin = new Thickness(0, 0, 12, 0);
        // The note stands in whenever there is no folder, default included.
        void Folder() => folderText.Text = preferences.SharedFolderOrDefault ?? Strings.Settings_NoFolder;
        Folder();
        Button choose = Button(Strings.Settings_ChangeFolder, () =>
        {
            string? chosen = Dialogs.ChooseFolder(_owner, Strings.Settings_SharedFolderTitle,
                preferences.SharedFolderOrDefault);
            // A cancelled picker leaves both the setting and the text unchanged.
            if (chosen is not null)
            {
                preferences.SharedFolder = chosen;
                Folder();
            }
        }, 0);
        // The button docks at the right; the title and the path take the rest.
        choose.Margin = new Thickness(0, 8, 0, 8);
        // This is a DockPanel, not a Grid, so Build's wrapping pass, which looks only at grids,
        // leaves this row alone.
        var folderRow = new DockPanel {MinHeight = SettingsParts.RowHeight};
        DockPanel.SetDock(choose, Dock.Right);
        folderRow.Children.Add(choose);
        var folderContent = new StackPanel {VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 0, 8)};
        folderContent.Children.Add(new TextBlock {Text = Strings.Editor_Folder});
        folderContent.Children.Add(folderText);
        folderRow.Children.Add(folderContent);

        SharedFolderText = folderText;

        // Terminal text size, 9 to 24 points.
        ComboBox terminalSize = Choice(
            Enumerable.Range(9, 16).Select(size => (string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_Points, size), (double)size)),
            preferences.TerminalTextSize,
            value => preferences.TerminalTextSize = value, 120);
        AutomationProperties.SetName(terminalSize, Strings.Settings_TextSize);

        return SettingsParts.Page(
            FormKit.Header(Strings.Settings_Keyboard),
            FormKit.Card(
                FormKit.Row(Strings.Settings_WindowsKeys, keyboard, Strings.Settings_WindowsKeysNote, width: 240),
                FormKit.Row(Strings.Settings_Unicode, unicode, Strings.Settings_UnicodeNote, width: 300)),
            FormKit.Header(Strings.Editor_Display),
            FormKit.Card(FormKit.Row(Strings.Settings_FullResolution, FormKit.Switch(nameof(Preferences.FullResolution)),
                Strings.Settings_FullResolutionNote, width: 300)),
            FormKit.Header(Strings.Settings_Sound),
            FormKit.Card(FormKit.Row(Strings.Settings_PlaySound, FormKit.Switch(nameof(Preferences.PlaySound)), width: 300)),
            FormKit.Header(Strings.Settings_Terminal),
            // The note names the font the terminal draws in.
            FormKit.Card(FormKit.Row(Strings.Settings_TextSize, terminalSize, width: 120)),
            FormKit.Footer(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_TerminalNote, RemoteConnections.Sessions.Terminal.TerminalView.Family.Source)),
            FormKit.Header(Strings.Settings_SharedFolder),
            FormKit.Card(folderRow),
            FormKit.Footer(Strings.Settings_SharedFolderNote));
    }

    // -- Users ---------------------------------------------------------------

    private StackPanel UsersPage()
    {
        var user = new ComboBox {Width = 240};
        var name = new TextBox {Width = 200};
        var rename = Button(Strings.Settings_Rename, () => { }, 8);
        rename.IsEnabled = false;
        var password = new PasswordField();
        var usedBy = new TextBlock();
        var details = new StackPanel();
        bool filling = false;

        string UserKey() => ((user.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
        void Show()
        {
            string key = UserKey();
            // The details show only while a user is selected.
            details.Visibility = key.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Setting the name to the current key fires TextChanged, which disables Rename until
            // the text differs.
            name.Text = key;
            password.Key = key;
            // How many connections use the user.
            int used = _workspace.ConnectionCount(key);
            usedBy.Text = CountText.Format(used, Strings.Folder_CountOne, Strings.Folder_Count);
        }
        // A null argument keeps the user selected now. A name selects that user, and if the name
        // is gone it falls back to the first user. With no users at all, nothing is selected, so
        // the details stay hidden.
        FillUsers = (choose =>
        {
            // Keeps the chosen user, or picks the given one.
            string keep = choose ?? UserKey();
            filling = true;
            try
            {
                user.Items.Clear();
                foreach (string u in _workspace.Users(Preferences.Shared.DefaultUser))
                {
                    user.Items.Add(new ComboBoxItem {Content = u, Tag = u});
                }
                user.SelectedItem = user.Items.OfType<ComboBoxItem>()
                                        .FirstOrDefault(i => (string?)i.Tag == keep)
                                    ?? user.Items.OfType<ComboBoxItem>().FirstOrDefault();
            }
            finally
            {
                filling = false;
            }
            // Show runs once after the refill, not once per item, because the flag silenced the
            // selection events.
            Show();
        });
        user.SelectionChanged += (_, _) =>
        {
            // During a refill, Show waits until the list is complete.
            if (!filling)
            {
                Show();
            }
        };
        name.TextChanged += (_, _) =>
            rename.IsEnabled = name.Text.Trim().Length > 0 && name.Text.Trim() != UserKey();
        name.KeyDown += (_, e) =>
        {
            // Return works only when the Rename button would.
            if (e.Key == Key.Return && rename.IsEnabled)
            {
                RenameUser(UserKey(), name.Text);
            }
        };
        rename.Click += (_, _) => RenameUser(UserKey(), name.Text);
        var nameRow = new StackPanel {Orientation = System.Windows.Controls.Orientation.Horizontal};
        nameRow.Children.Add(name);
        nameRow.Children.Add(rename);
        // The boxes carry their names themselves, here as everywhere.
        AutomationProperties.SetName(name, Strings.Editor_Name);
        AutomationProperties.SetName(user, Strings.Editor_User);
        var block = FormKit.Card(
            FormKit.Row(Strings.Editor_Name, nameRow),
            FormKit.Row(Strings.Editor_Password, password, width: 300),
            FormKit.Row(Strings.Settings_UsedBy, usedBy, width: 300));
        block.Margin = new Thickness(0, SettingsParts.GroupGap, 0, 0);
        details.Children.Add(block);
        details.Children.Add(FormKit.Footer(Strings.Settings_UsersNote));

        UsersChoice = user;
        UserName = name;
        UserPassword = password;
        FillUsers(null);
        return SettingsParts.Page(
            FormKit.Card(FormKit.Row(Strings.Editor_User, user, width: 300)),
            FormKit.Footer(Strings.Settings_UsersFromConnections),
            details);
    }

    /// <summary>
    /// Renames a user across every connection that lists it, after asking.
    /// </summary>
    internal void RenameUser(string oldName, string newName)
    {
        newName = newName.Trim();
        // A blank name, a missing user or an unchanged name ends here without asking.
        if (oldName.Length == 0 || newName.Length == 0 || newName == oldName)
        {
            return;
        }

        // The count is of the connections that would be changed, before the change
        // itself; the singular has its own text.
        int used = _workspace.ConnectionCount(oldName);
        string question = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_RenameQuestion, oldName);
        string description = string.Format(System.Globalization.CultureInfo.CurrentCulture, used == 1 ? Strings.Settings_RenameNoteOne : Strings.Settings_RenameNote, used, newName);
        // Only the Rename button goes on. Cancel, or closing the dialog, renames nothing.
        if (MessageDialog.Ask(_owner, question, description, MessageBoxImage.Question, MessageBoxResult.OK,
                new[]
                {
                    (Strings.Settings_Rename, MessageBoxResult.OK),
                    (Strings.Dialog_Cancel, MessageBoxResult.Cancel)
                }) != MessageBoxResult.OK)
        {
            return;
        }
        _workspace.RenameUser(oldName, newName);
        // The renamed user is selected again under the new name.
        FillUsers?.Invoke(newName);
    }

    /// <summary>
    /// Shows the Users section with a user's page: the section and the user
    /// together, as one step from a connection's page.
    /// </summary>
    internal void ChooseUser(string user)
    {
        Select(SettingsSection.Users);
        // FillUsers exists only once the Users page has been built. Until then this call does
        // nothing.
        FillUsers?.Invoke(user);
    }

    /// <summary>
    /// A link line that opens an address in the browser.
    /// </summary>
    internal static Grid LinkTo(string text, string address) =>
        SettingsParts.LinkLine(text, () => Browser.Open(address), address, true, null, true);

    // -- About ---------------------------------------------------------------

    private StackPanel AboutPage()
    {
        CultureInfo language = CultureInfo.CurrentUICulture;

        // The front page first; the review link only where reviews are asked for and
        // none has been sent yet.
        var links = new List<UIElement>
        {
            LinkTo("belsarel.com", "https://belsarel.com"),
            LinkTo(Strings.About_WhatsNew, Website.Url(Website.Page.Download, language)),
            LinkTo(Strings.About_Support, Website.Url(Website.Page.Contact, language))
        };
        // Hidden once a review has been sent, and never shown where reviews are not set up.
        if (RemoteConnections.Direct.DirectApp.Reviews is not null && !Preferences.Shared.ReviewSent)
        {
            links.Add(SettingsParts.LinkLine(Strings.Review_Write,
                RemoteConnections.Direct.ReviewWindow.ShowSingle));
        }
        links.Add(LinkTo(Strings.Settings_BuyCoffee, CoffeeLink.Address));
        links.Add(LinkTo(Strings.About_Help, Website.Url(Website.Page.Help, language)));
        links.Add(SettingsParts.LinkLine(Strings.About_Acknowledgements, AcknowledgementsWindow.ShowSingle));
        // Kept in the order shown.
        AboutLinks = links;

        // What happens to any of it: under the links, not in them.
        var privacy = new StackPanel {Margin = new Thickness(0, 12, 0, 12)};
        privacy.Children.Add(new TextBlock
        {
            Text = Strings.About_FeaturePasswords, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        var passwords = SettingsParts.Sub(Strings.Settings_PrivacyText);
        passwords.Margin = new Thickness(0, 4, 0, 8);
        privacy.Children.Add(passwords);
        string policy = Website.Url(Website.Page.Privacy, language);
        privacy.Children.Add(SettingsParts.Link(Strings.About_PrivacyPolicy, () => Browser.Open(policy), policy));

        // The copyright, and where Belsarel is made: two bottom lines that are text, not
        // links.
        var credits = new StackPanel {Margin = new Thickness(0, 18, 0, 0)};
        foreach (string credit in new[] {AppInfo.Copyright, Strings.About_MadeInSwitzerland}
                     .Where(l => l.Length > 0))
        {
            var line = SettingsParts.Sub(credit);
            line.FontSize = 12;
            line.Margin = new Thickness(2, 1, 0, 1);
            credits.Children.Add(line);
        }

        // The logo, if it can be loaded.
        ImageSource? logo = null;
        try
        {
            logo = AppIcons.Logo;
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException
                                       or InvalidOperationException)
        {
            // No logo: the page falls back to its default.
        }

        return SettingsParts.About(logo, "Connect", string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.About_Version, AppInfo.Version),
            Strings.About_Description,
            SettingsParts.Group(Strings.Settings_Links, links.ToArray()),
            SettingsParts.Group(Strings.Settings_Privacy, privacy),
            credits);
    }

    // -- Control handles -----------------------------------------------------

    /// <summary>The General page's language box.</summary>
    internal ComboBox LanguageChoice {get; private set;} = null!;

    /// <summary>The General page's "Restart now" row.</summary>
    internal FrameworkElement RestartRow {get; private set;} = null!;

    /// <summary>The Users page's user box.</summary>
    internal ComboBox UsersChoice {get; private set;} = null!;

    /// <summary>The users' name box.</summary>
    internal TextBox UserName {get; private set;} = null!;

    /// <summary>The users' password field.</summary>
    internal PasswordField UserPassword {get; private set;} = null!;

    /// <summary>The New Connections user box.</summary>
    internal ComboBox NewConnectionUser {get; private set;} = null!;

    /// <summary>The New Connections folder box.</summary>
    internal ComboBox NewConnectionFolder {get; private set;} = null!;

    /// <summary>The shared folder's path text on the Sessions page.</summary>
    internal TextBlock SharedFolderText {get; private set;} = null!;

    /// <summary>The About page's links, in order.</summary>
    internal IReadOnlyList<UIElement> AboutLinks {get; private set;} = Array.Empty<UIElement>();

    /// <summary>The page the pane shows now, if any.</summary>
    internal FrameworkElement? PageContent
    {
        get
        {
            string? id = Panel.SelectedId;
            // Null when the pane shows no page.
            return id is null ? null : Panel.PageOf(id);
        }
    }

    // -- Internals -----------------------------------------------------------

    private static readonly object OtherUser = new();
}
