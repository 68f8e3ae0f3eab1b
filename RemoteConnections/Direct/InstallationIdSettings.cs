using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;
using RemoteConnections.Settings;

namespace RemoteConnections.Direct;

/// <summary>
/// The installation id: shown on the settings page to be copied, and handed to the feature
/// request form so that an idea can be told apart from the same person's others.
/// </summary>
public static class InstallationIdSettings
{
    /// <summary>
    /// The id the install count sends, or null while this installation is not counted.
    /// </summary>
    static string? Current() => Preferences.Shared.CountInstallation
        ? InstallCounter.InstallFor(new InstallCountSettings(), InstallationId.MachineId)
        : null;

    /// <summary>The settings page's rows: the id with a copy button, and the note under them.</summary>
    public static IEnumerable<UIElement> Section()
    {
        var copy = SettingsKit.Button(Strings.Common_Copy, () =>
        {
            if (Current() is { } id)
                new ScreenSharing.WindowsClipboardText().SetText(id);
        });
        var row = SettingsKit.Row(Strings.Settings_InstallationId, "", copy);
        // Depends on SettingsKit.Row putting the description second inside its first StackPanel.
        var value = (TextBlock)((StackPanel)row.Children[0]).Children[1];
        void Show()
        {
            var id = Current();
            value.Text = id ?? Strings.Settings_InstallationIdNeedsCount;
            copy.IsEnabled = id is not null;
        }
        Show();
        // The count switch sits just above, so the id follows it while the page is shown.
        var changed = new PropertyChangedEventHandler((_, e) =>
        {
            if (e.PropertyName is nameof(Preferences.CountInstallation) or nameof(Preferences.InstallId))
                Show();
        });
        row.Loaded += (_, _) =>
        {
            Show();
            Preferences.Shared.PropertyChanged += changed;
        };
        // Preferences.Shared outlives the page, so the handler comes off with it.
        row.Unloaded += (_, _) => Preferences.Shared.PropertyChanged -= changed;
        return
        [
            SettingsKit.Card(row),
            SettingsKit.Footer(Strings.Settings_InstallationIdNote),
        ];
    }

    /// <summary>Opens the feature request form in the browser, with this installation's id when it is counted.</summary>
    public static void SuggestFeature() =>
        ThisPC.Open(WebIdea.Address(WebIdea.App, AppLanguage.Code, Current() ?? ""));
}
