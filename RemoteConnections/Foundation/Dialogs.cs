using System.Windows;
using Microsoft.Win32;

namespace RemoteConnections.Foundation;

/// <summary>Windows' own pickers; the files one is <see cref="RemoteConnections.Files.FileDialogs"/>.</summary>
internal static class Dialogs
{
    /// <summary>The chosen folder, or null when the picker was closed without one.</summary>
    public static string? ChooseFolder(Window? owner, string title, string? initial = null)
    {
        Headless.Check(title);
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // A folder that no longer exists is left out, so the picker opens where Windows chooses.
        if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial))
            dialog.InitialDirectory = initial;
        return dialog.ShowDialog(WindowClosing.Owner(owner)) == true ? dialog.FolderName : null;
    }
}
