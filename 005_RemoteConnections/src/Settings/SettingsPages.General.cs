using RemoteConnections.Core;
using RemoteConnections.Direct;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Platform;
using GlobalStrings = RemoteConnections.Resources.Strings;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RemoteConnections.Settings;

/// <summary>The General page: appearance, language, locations and app-wide options.</summary>
internal sealed partial class SettingsPages
{
    FrameworkElement GeneralPage()
    {
        Preferences preferences = Preferences.Shared;

        var appearance = Choice(new[]
        {
            (GlobalStrings.Appearance_System, "system"),
            (GlobalStrings.Appearance_Light,  "light"),
            (GlobalStrings.Appearance_Dark,   "dark"),
        }, preferences.Appearance, value => preferences.Appearance = value, width: 200);

        // Name the control itself rather than relying on its label.
        AutomationProperties.SetName(appearance, GlobalStrings.Settings_Appearance);

        // Appearance can change underneath this page, so the combo follows the setting.
        void appearanceChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other preference changes leave the combo alone.
            if (e.PropertyName != "Appearance")
                return;
            // Setting SelectedItem here raises the Choice handler, which writes back the same
            // value.
            appearance.SelectedItem = appearance.Items.OfType<ComboBoxItem>()
                                                .FirstOrDefault(i => (string)i.Tag == preferences.Appearance);
        }
        preferences.PropertyChanged += appearanceChanged;
        // Preferences outlives this window, so the handler is removed with it.
        _owner.Closed += (_, _) => preferences.PropertyChanged -= appearanceChanged;

        // The language is read when the window is built, so changing it needs a restart. The
        // restart note is measured against the value this page started with.
        string startedWith = preferences.Language ?? "";

        // The empty value stands for "follow the system" and is stored as null below.
        var languages = new List<(string Text, string Value)>
            { (GlobalStrings.Language_System, "") };
        languages.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Id)));

        var restart = FormKit.Row(GlobalStrings.Language_RestartNote,
                                  Button(GlobalStrings.Language_RestartNow, () => App.Restart(_owner)),
                                  width: double.NaN);
        restart.Visibility = Visibility.Collapsed;

        // startedWith maps a null language to "", so a system-language session preselects the
        // first item.
        var language = Choice(languages, startedWith, chosen =>
        {
            preferences.Language = chosen.Length > 0 ? chosen : null;

            // Back on the language this session started with, a restart would change nothing.
            restart.Visibility = chosen == startedWith ? Visibility.Collapsed : Visibility.Visible;
        }, width: 200);
        AutomationProperties.SetName(language, GlobalStrings.Language_Label);

        // Kept so the control can be reached from outside the page.
        LanguageChoice = language;
        RestartRow = restart;

        var locations = new StackPanel();

        // Rebuilds the whole card each time; called once now and again on every workspace change.
        FillLocations = () =>
        {
            locations.Children.Clear();
            var rows = new List<UIElement>();
            foreach (Location item in _workspace.Locations)
            {
                // A per-iteration copy captured by the button actions.
                Location target = item;
                var actions = new StackPanel
                {
                    Orientation         = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                actions.Children.Add(Button(GlobalStrings.Context_ShowInExplorer,
                                            () => Shell.ShowInExplorer([target.Root])));
                actions.Children.Add(Button(GlobalStrings.Settings_RemoveLocation,
                                            () => LocationActions.Remove(_owner, _workspace, target)));

                // A location whose library is gone stays listed, marked as missing, so it can
                // still be removed.
                string detail = target.Library.Exists
                    ? target.Root
                    : $"{target.Root} ({GlobalStrings.Location_Missing})";
                var row = FormKit.Row(target.Name, actions, detail, double.NaN);
                ((FrameworkElement)row.Children[1]).Width = double.NaN;
                ((FrameworkElement)row.Children[0]).Margin = new(48, 8, 16, 8);

                // A tray mark in front of each location.
                var mark = Ui.Tray(20, Ui.AccentBrush);
                mark.HorizontalAlignment = HorizontalAlignment.Left;
                mark.Margin = new(16, 0, 0, 0);
                row.Children.Insert(0, mark);
                rows.Add(row);
            }
            // An empty workspace shows a single hint row instead of an empty card.
            if (rows.Count == 0)
                rows.Add(FormKit.Row(GlobalStrings.Settings_NoLocations, null,
                                     GlobalStrings.Location_ChooseText, 300));
            locations.Children.Add(FormKit.Card(rows.ToArray()));
        };
        FillLocations();

        var add = Button(GlobalStrings.Menu_AddLocation,
                         () => LocationActions.Add(_owner, _workspace));
        add.Margin = new(0, 12, 0, 0);
        add.HorizontalAlignment = HorizontalAlignment.Left;

        SettingsSyncEngine? sync = App.SettingsSync;
        var content = new List<UIElement>
        {
            FormKit.Header(GlobalStrings.Settings_Appearance),
            FormKit.Card(
                FormKit.Row(GlobalStrings.Settings_Appearance, appearance, width: 200),
                FormKit.Row(GlobalStrings.Language_Label, language, width: 200),
                restart),
        };
        // The sync section is left out entirely when no sync engine exists.
        content.AddRange(sync != null ? SettingsSyncSection.Build(_owner, sync) : Array.Empty<UIElement>());
        content.Add(FormKit.Header(GlobalStrings.Settings_Locations));
        content.Add(locations);
        content.Add(add);
        content.Add(FormKit.Footer(GlobalStrings.Settings_LocationsNote));

        content.Add(SettingsKit.Spacer());
        content.Add(FormKit.Card(ReviewWindow.SettingsRow()));
        content.AddRange(DirectApp.Updates?.SettingsSection() ?? Array.Empty<UIElement>());
        content.Add(SettingsKit.Spacer());
        content.Add(FormKit.Card(SettingsKit.SwitchRow(GlobalStrings.Settings_CountInstallation,
                                                       nameof(Preferences.CountInstallation))));
        content.Add(FormKit.Footer(GlobalStrings.Settings_CountInstallationNote));
        content.AddRange(InstallationIdSettings.Section());

        content.Add(new Border { Height = 8 });
        return SettingsParts.Page(content.ToArray());
    }
}
