using System;
using System.Globalization;
using System.IO;
using System.Windows;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>
/// What changing the folders does to the connections list: adding one and taking one away.
/// </summary>
internal static class LocationActions
{
    /// <summary>
    /// Chooses a folder to add and adds it, or says why it cannot be added. Null chosen
    /// leaves the list as it was. When <paramref name="notice"/> is given, it gets the
    /// reason instead of a message box.
    /// </summary>
    public static Location? Add(Window owner, Workspace workspace, Action<string>? notice = null)
    {
        string? folder = Dialogs.ChooseFolder(owner, Strings.Location_ChooseTitle, null);
        if (folder is null)
            return null;
        var problem = workspace.Check(folder);
        if (problem is not null)
        {
            // Overlaps names only the folder's last part. The trailing separator is trimmed first
            // because GetFileName would return an empty name for a path ending in a separator. Any
            // other problem shows the full path.
            string message = problem == LocationProblem.Overlaps
                ? string.Format(CultureInfo.CurrentCulture, Strings.Location_Overlaps, Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)))
                : string.Format(CultureInfo.CurrentCulture, Strings.Location_NotFound, folder);
            // When a notice handler is given, it gets the text and no message box is shown.
            if (notice is not null)
                notice(message);
            else
                MessageDialog.Show(owner, message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return workspace.Add(folder);
    }

    /// <summary>
    /// Asks before removing it. Says whether it was removed.
    /// </summary>
    public static bool Remove(Window owner, Workspace workspace, Location location)
    {
        var ask = MessageDialog.Ask(owner, string.Format(CultureInfo.CurrentCulture, Strings.Location_RemoveQuestion, location.Name),
            Strings.Location_RemoveNote, MessageBoxImage.Question, MessageBoxResult.OK,
            (Strings.Location_RemoveButton, MessageBoxResult.OK), (Strings.Dialog_Cancel, MessageBoxResult.Cancel));
        // Any answer but the remove button leaves the folder in the list, including closing the
        // dialog.
        if (ask != MessageBoxResult.OK)
            return false;
        workspace.Remove(location);
        return true;
    }
}
