using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Settings;

/// <summary>Builds the settings-sync block and keeps it showing what the engine found.</summary>
internal static class SettingsSyncSection
{
    /// <summary>
    /// The settings-sync block: a header, a card with the switch, the folder and the status,
    /// and a note.
    /// </summary>
    public static UIElement[] Build(Window owner, SettingsSyncEngine engine)
    {
        var preferences = Preferences.Shared;
        var toggle = new CheckBox { IsChecked = preferences.SettingsSyncEnabled };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        var folder = SettingsKit.Secondary("", top: 2);
        // The path stays on one line and is cut with an ellipsis. Refresh puts the full path in
        // the tooltip.
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.TextWrapping = TextWrapping.NoWrap;
        var status = SettingsKit.Secondary("", top: 2);
        var syncNow = SettingsKit.Button(Strings.SettingsSync_SyncNow, engine.SyncNow);

        void Refresh()
        {
            toggle.IsChecked = preferences.SettingsSyncEnabled;
            folder.Text = preferences.SettingsSyncFolder ?? Strings.SettingsSync_NoFolder;
            // With no folder the tooltip is null, so none is shown.
            folder.ToolTip = preferences.SettingsSyncFolder;
            syncNow.IsEnabled = preferences.SettingsSyncEnabled;
            status.Text = StatusText(engine.Status, preferences.SettingsSyncLastSynced);
            // The colour is set on every refresh, so the warning colour goes away once the folder
            // can be read again.
            if (engine.Status == SettingsSyncStatus.CannotRead)
                status.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            else
                status.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        }

        // On turns it on, on the folder chosen if there is one, else asked for; off turns it off.
        // A turn this does not accept is put back where it was.
        toggle.Click += (_, _) =>
        {
            if (toggle.IsChecked == true)
            {
                string? chosen = preferences.SettingsSyncFolder;
                // A remembered folder that no longer exists is asked for again instead of being
                // used.
                if (chosen is not { } path || !System.IO.Directory.Exists(path))
                    chosen = Pick(owner);
                // A cancelled pick or a refused Start puts the switch back to off.
                if (chosen is null || !Start(owner, engine, chosen))
                    toggle.IsChecked = false;
            }
            else
                engine.Disable();
            Refresh();
        };

        var choose = SettingsKit.Button(Strings.SettingsSync_Choose, () =>
        {
            if (Pick(owner) is not { } newFolder)
                return;
            // With sync on, moving the folder goes through Start; with it off, only the
            // folder is remembered.
            if (preferences.SettingsSyncEnabled)
                Start(owner, engine, newFolder);
            else
                preferences.SettingsSyncFolder = newFolder;
            Refresh();
        });
        var folderRow = SettingsKit.Row(Strings.SettingsSync_Folder, null, choose);
        ((StackPanel)((Grid)folderRow).Children[0]).Children.Add(folder);
        var statusRow = SettingsKit.Row("", null, syncNow);
        var labels = (StackPanel)((Grid)statusRow).Children[0];
        labels.Children.Clear();                           // [0] was the empty header
        labels.Children.Add(status);

        // Refresh is posted to the owner's dispatcher, so the controls are only touched on the UI
        // thread whatever thread raises StatusChanged.
        void OnChanged() => owner.Dispatcher.BeginInvoke(Refresh);
        engine.StatusChanged += OnChanged;
        // Unsubscribing on close stops the engine from holding and refreshing controls of a closed
        // window.
        owner.Closed += (_, __) => engine.StatusChanged -= OnChanged;
        Refresh();
        return new UIElement[]
        {
            SettingsKit.Header(Strings.SettingsSync_Section),
            SettingsKit.Card(SettingsKit.Row(Strings.SettingsSync_Keep, null, toggle), folderRow, statusRow),
            SettingsKit.Footer(Strings.SettingsSync_Note),
        };
    }

    /// <summary>What the status line says: nothing, that it is waiting, that it cannot, or when it last ran.</summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced) => status switch
    {
        SettingsSyncStatus.WaitingForFolder => Strings.SettingsSync_Waiting,
        SettingsSyncStatus.CannotRead => Strings.SettingsSync_CannotRead,
        SettingsSyncStatus.Synced when lastSynced is { } at && at.ToLocalTime().Date == DateTime.Today
            => string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_LastSyncedToday, at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
        SettingsSyncStatus.Synced when lastSynced is { } at
            => string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_LastSyncedOn,
                at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture), at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
        _ => "",
    };

    /// <summary>Asks for the folder the settings go into, starting at the current one.</summary>
    private static string? Pick(Window owner)
        => Dialogs.ChooseFolder(owner, Strings.SettingsSync_ChooseFolderTitle, Preferences.Shared.SettingsSyncFolder);

    /// <summary>
    /// Points sync at a folder, asking first when it already holds settings: taking what is
    /// there, keeping this one's, or leaving things as they are.
    /// </summary>
    internal static bool Start(Window owner, SettingsSyncEngine engine, string folder)
    {
        // A folder without settings is enabled with adopt true and no question asked.
        bool adopt = true;
        if (engine.FolderHasSettings(folder))
        {
            var ask = MessageDialog.Ask(owner,
                string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_AskTitle, AppInfo.Name),
                Strings.SettingsSync_Note,
                MessageBoxImage.Question, MessageBoxResult.Yes,
                (Strings.SettingsSync_UseFolder, MessageBoxResult.Yes),         // take the folder's
                (Strings.SettingsSync_UseThis, MessageBoxResult.OK));           // keep this one's
            // Closing the dialog gives neither answer, so sync is not started and false is
            // returned.
            if (ask != MessageBoxResult.OK && ask != MessageBoxResult.Yes)
                return false;
            adopt = ask == MessageBoxResult.Yes;
        }
        engine.Enable(folder, adopt);
        return true;
    }

    /// <summary>Records a change to any synced setting.</summary>
    public static void Follow(Preferences preferences, SettingsSyncEngine engine)
        => preferences.PropertyChanged += (_, e) =>
        {
            // Only names in Properties mark a local change. A new synced preference must be added
            // there, or edits to it are not sent.
            if (e.PropertyName is { } name && SyncedPreferences.Properties.Contains(name))
                engine.LocalChanged();
        };
}
