using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace RemoteConnections.Platform;

/// <summary>Hand-offs to Windows Explorer.</summary>
internal static class Shell
{
    /// <summary>
    /// Sends a file or a folder to the Recycle Bin without asking; false when it could not, so the
    /// caller deletes it outright.
    /// </summary>
    public static bool Recycle(string path)
    {
        try
        {
            if (Directory.Exists(path))
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else
                return false;
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Opens Explorer on the items: a folder alone is opened, otherwise the first item is selected
    /// in its folder.
    /// </summary>
    public static void ShowInExplorer(params string[] paths)
    {
        if (paths.Length == 0) return;
        string first = paths[0];
        string arguments = paths.Length == 1 && Directory.Exists(first) ? $"\"{first}\"" : $"/select,\"{first}\"";
        try { Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
