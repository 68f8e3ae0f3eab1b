/*
 * Resolves a shell known-folder path through SHGetKnownFolderPath and hands the native buffer to
 * TakeString, which copies it into a managed string and then frees it.
 */
using System.Runtime.InteropServices;

namespace RemoteConnections.Foundation;

public static class KnownFolders
{
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        ref Guid id, uint flags, IntPtr token, out IntPtr path);

    public static string? Downloads
    {
        get
        {
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            // Only a zero HRESULT counts as success; any other code returns null.
            return SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var path) == 0
                ? TakeString(path) : null;
        }
    }

    // Whatever the outcome, the memory SHGetKnownFolderPath gave us is ours to give back.
    private static string TakeString(IntPtr path)
    {
        try { return Marshal.PtrToStringUni(path)!; }
        finally { Marshal.FreeCoTaskMem(path); }
    }
}
