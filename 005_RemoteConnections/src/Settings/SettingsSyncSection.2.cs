using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>A secção da cópia das definições: ligar, escolher a pasta, e ver se está a funcionar.</summary>
internal static class SettingsSyncSection
{
    /// <summary>O título de estado que se mostra.</summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced) => status switch
    {
        SettingsSyncStatus.UpToDate when lastSynced is { } at =>
            at.ToLocalTime().Date == DateTime.Today
                ? string.Format(Strings.SettingsSync_LastSyncedToday, at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture))
                : string.Format(Strings.SettingsSync_LastSyncedOn, at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture),
                    at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
        SettingsSyncStatus.UpToDate => "",
        SettingsSyncStatus.Waiting => Strings.SettingsSync_Waiting,
        SettingsSyncStatus.CannotRead => Strings.SettingsSync_CannotRead,
        _ => "",
    };

    public static UIElement[] Build(Window owner, SettingsSyncEngine engine)
    {
        var preferences = Preferences.Shared;

        var toggle = new CheckBox { IsChecked = preferences.SettingsSyncEnabled };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        var folder = SettingsKit.Secondary("", 0, top: 2);
        // A pasta é um caminho longo: corta no fim, para caber na coluna.
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.TextWrapping = TextWrapping.NoWrap;
        var status = SettingsKit.Secondary("", 0, top: 2);
        var syncNow = SettingsKit.Button(Strings.SettingsSync_SyncNow, engine.SyncNow);

        // Status changes may arrive off the UI thread, so the refresh is queued on the window's
        // dispatcher.
        Action changed = () => owner.Dispatcher.BeginInvoke(Refresh);

        void Refresh()
        {
            toggle.IsChecked = preferences.SettingsSyncEnabled;
            // With no folder chosen, a placeholder text shows and the tooltip is null.
            folder.Text = preferences.SettingsSyncFolder ?? Strings.SettingsSync_NoFolder;
            folder.ToolTip = preferences.SettingsSyncFolder;
            syncNow.IsEnabled = preferences.SettingsSyncEnabled;
            status.Text = StatusText(engine.Status, preferences.SettingsSyncLastSynced);
            // Red brush only for CannotRead; every other state uses the secondary text colour.
            status.SetResourceReference(TextBlock.ForegroundProperty,
                engine.Status == SettingsSyncStatus.CannotRead ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        }

        toggle.Click += (_, _) =>
        {
            if (toggle.IsChecked == true)
            {
                // A saved folder is reused only while it still exists; otherwise the user picks
                // again.
                string? folder = preferences.SettingsSyncFolder is { } chosen && Directory.Exists(chosen)
                    ? chosen : Pick(owner);
                // Cancelling the pick or the pull/push question turns the switch back off.
                if (folder is null || !Start(owner, engine, folder)) toggle.IsChecked = false;
            }
            else engine.Disable();
            Refresh();
        };

        var choose = SettingsKit.Button(Strings.SettingsSync_Choose, () =>
        {
            if (Pick(owner) is not { } chosen) return;
            // While sync is on, a new folder restarts it and may ask which side wins; while off,
            // the folder is just remembered.
            if (preferences.SettingsSyncEnabled) Start(owner, engine, chosen); else preferences.SettingsSyncFolder = chosen;
            Refresh();
        });

        var folderRow = SettingsKit.Row(Strings.SettingsSync_Folder, null, choose);
        ((StackPanel)folderRow.Children[0]).Children.Add(folder);
        var statusRow = SettingsKit.Row("", null, syncNow);
        ((StackPanel)statusRow.Children[0]).Children.Clear();
        ((StackPanel)statusRow.Children[0]).Children.Add(status);

        engine.StatusChanged += changed;
        // Unsubscribing on close stops the engine from holding and refreshing a closed window's
        // controls.
        owner.Closed += (_, _) => engine.StatusChanged -= changed;
        Refresh();

        return
        [
            SettingsKit.Header(Strings.SettingsSync_Section),
            SettingsKit.Card(
                SettingsKit.Row(Strings.SettingsSync_Keep, null, toggle),
                folderRow,
                statusRow),
            SettingsKit.Footer(Strings.SettingsSync_Note),
        ];
    }

    /// <summary>A caixa para escolher a pasta da cópia.</summary>
    private static string? Pick(Window owner) => Dialogs.ChooseFolder(owner,
        Strings.SettingsSync_ChooseFolderTitle, Preferences.Shared.SettingsSyncFolder);

    /// <summary>Liga a cópia; se a pasta já tem definições, pergunta qual prevalece.</summary>
    internal static bool Start(Window owner, SettingsSyncEngine engine, string folder)
    {
        // An empty folder is enabled with pull true.
        bool pull = true;
        if (engine.FolderHasSettings(folder))
        {
            MessageBoxResult choice = MessageDialog.Ask(owner,
                string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_AskTitle, AppInfo.Name),
                Strings.SettingsSync_Note, MessageBoxImage.Question, MessageBoxResult.Yes,
                (Strings.SettingsSync_UseFolder, MessageBoxResult.Yes),
                (Strings.SettingsSync_UseThis, MessageBoxResult.OK));
            // Closing the question box counts as cancel: sync is not enabled.
            if (choice != MessageBoxResult.Yes && choice != MessageBoxResult.OK) return false;
            // Yes keeps the folder's settings; OK pushes this computer's settings.
            pull = choice == MessageBoxResult.Yes;
        }
        engine.Enable(folder, pull);
        return true;
    }

    /// <summary>Avisa o motor quando muda uma preferência que viaja.</summary>
    public static void Follow(Preferences preferences, SettingsSyncEngine engine)
    {
        preferences.PropertyChanged += (_, e) =>
        {
            // Only property names in SyncedPreferences.Properties reach the engine; local-only
            // preferences never mark it changed.
            if (e.PropertyName is { } name && SyncedPreferences.Properties.Contains(name)) engine.LocalChanged();
        };
    }
}
