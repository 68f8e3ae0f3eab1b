using System.Windows;
using Microsoft.Win32;

namespace RemoteConnections.Files;

/// <summary>The dialog that chooses the files to upload.</summary>
internal static class FileDialogs
{
    /// <summary>Set by tests only, to answer without opening the dialog.</summary>
    [ThreadStatic]
    internal static Func<string, IReadOnlyList<string>?>? FilesAnswer;

    /// <summary>Null when the dialog is closed without a choice.</summary>
    public static IReadOnlyList<string>? ChooseFiles(Window? owner, string title)
    {
        // The answer is ThreadStatic, so one set by a test applies only on that thread. It also
        // skips the Headless check.
        if (FilesAnswer is { } answer)
            return answer(title);
        RemoteConnections.Foundation.Headless.Check(title);
        var dialog = new OpenFileDialog
        {
            Title = title,
            CheckFileExists = true,
            Multiselect = true,
        };
        // ShowDialog returns bool?. Anything but true, null included, counts as nothing chosen.
        if (dialog.ShowDialog(RemoteConnections.Foundation.WindowClosing.Owner(owner)) != true)
            return null;
        return dialog.FileNames;
    }
}
