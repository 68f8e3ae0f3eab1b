using System.Globalization;
using System.Windows;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>Pontos de entrada das ações da aba Locais.</summary>
internal static class LocationActions
{
    /// <summary>Abre a caixa de pasta e adiciona o Local escolhido. `null` quando o utilizador desiste.</summary>
    public static Location? Add(Window owner, Workspace workspace, Action<string>? notice)
    {
        // A null folder means the user closed the folder box without choosing; nothing is checked
        // or added.
        string? folder = Dialogs.ChooseFolder(owner, Strings.Location_ChooseTitle, null);
        if (folder is null) return null;

        LocationProblem? problem = workspace.Check(folder);
        if (problem is LocationProblem found)
        {
            // Overlaps names only the last folder segment, trimmed of a trailing separator so
            // GetFileName does not return empty; NotFound shows the full path.
            string message = found == LocationProblem.Overlaps
                ? string.Format(CultureInfo.CurrentCulture, Strings.Location_Overlaps, Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)))
                : string.Format(CultureInfo.CurrentCulture, Strings.Location_NotFound, folder);
            // When a notice sink is given the warning goes there instead of a modal box.
            if (notice is not null) notice(message);
            else MessageDialog.Show(owner, message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            return null;
        }

        // Reached only when Check found no problem.
        return workspace.Add(folder);
    }

    /// <summary>Confirma a remoção e tira o Local da lista. `false` quando o utilizador desiste.</summary>
    public static bool Remove(Window owner, Workspace workspace, Location location)
    {
        MessageBoxResult choice = MessageDialog.Ask(owner,
            string.Format(CultureInfo.CurrentCulture, Strings.Location_RemoveQuestion, location.Name),
            Strings.Location_RemoveNote, MessageBoxImage.Question, MessageBoxResult.OK,
            (Strings.Location_RemoveButton, MessageBoxResult.OK),
            (Strings.Dialog_Cancel, MessageBoxResult.Cancel));
        // Any answer but the remove button, including closing the box, leaves the list unchanged.
        if (choice != MessageBoxResult.OK) return false;

        workspace.Remove(location);
        return true;
    }
}
