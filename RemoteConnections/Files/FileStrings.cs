/*
 * Looks up the file browser tab's texts by name in the culture of the user interface, and turns a
 * FileEngineException into one line for the user. Describe picks the text by the failure's
 * Problem. A revoked host key is matched before a merely changed one, because both patterns accept
 * any non-null HostKey. A lost connection gets its detail added, and any unlisted problem shows
 * its detail or the generic failure text.
 */
using System.Globalization;
using System.Resources;
using RemoteConnections.Core;
using RemoteConnections.Resources;
using RemoteConnections.Sessions;

namespace RemoteConnections.Files;

/// <summary>The texts of the file browser tab; connection failures put in the user's words.</summary>
internal static class FileStrings
{
    /// <summary>
    /// Created once and shared by every property; it reads the resources named
    /// RemoteConnections.Files.FileStrings from this assembly.
    /// </summary>
    static readonly ResourceManager s_resources =
        new("RemoteConnections.Files.FileStrings", typeof(FileStrings).Assembly);
    /// <summary>
    /// When the lookup yields null, the name itself comes back. For example, a missing "Lost" entry
    /// shows the word Lost rather than null, so a gap in a translation still gives readable text.
    /// </summary>
    static string Get(string name)
        => s_resources.GetString(name, CultureInfo.CurrentUICulture) ?? name;

    /// <summary>
    /// Each property looks its text up again on every read, so a change of CurrentUICulture shows
    /// on the next read.
    /// </summary>
    public static string BadName => Get("BadName");
    public static string Changed => Get("Changed");
    public static string ChooseDownload => Get("ChooseDownload");
    public static string ChooseUpload => Get("ChooseUpload");
    public static string ChooseUploadFolder => Get("ChooseUploadFolder");
    public static string Clear => Get("Clear");
    public static string Copied => Get("Copied");
    public static string Create => Get("Create");
    public static string Delete => Get("Delete");
    public static string DeleteEllipsis => Get("DeleteEllipsis");
    public static string DeleteFolders => Get("DeleteFolders");
    public static string DeleteMany => Get("DeleteMany");
    public static string DeleteOne => Get("DeleteOne");
    public static string Download => Get("Download");
    public static string DownloadHint => Get("DownloadHint");
    public static string DownloadTo => Get("DownloadTo");
    public static string Empty => Get("Empty");
    public static string EmptyHint => Get("EmptyHint");
    public static string EnclosingFolder => Get("EnclosingFolder");
    /// <summary>
    /// Also the fallback in Describe for any unlisted problem whose Detail is empty.
    /// </summary>
    public static string Failed => Get("Failed");
    public static string FilesOnly => Get("FilesOnly");
    public static string FolderPlaceholder => Get("FolderPlaceholder");
    /// <summary>
    /// Describe shows this plain text only when the error carries no host key details to put in the
    /// fuller warning.
    /// </summary>
    public static string HostKeyChanged => Get("HostKeyChanged");
    /// <summary>
    /// Describe adds a non-empty detail in parentheses, so a detail of "timeout" gives the Lost
    /// text followed by " (timeout)".
    /// </summary>
    public static string Lost => Get("Lost");
    public static string Name => Get("Name");
    public static string NeedsPassword => Get("NeedsPassword");
    public static string NewFolder => Get("NewFolder");
    public static string NewFolderMessage => Get("NewFolderMessage");
    public static string NoServer => Get("NoServer");
    public static string NoUndo => Get("NoUndo");
    public static string Open => Get("Open");
    public static string Problem => Get("Problem");
    public static string Reload => Get("Reload");
    public static string Rename => Get("Rename");
    public static string RenameMessage => Get("RenameMessage");
    /// <summary>
    /// FileSessionView ends the tab with this text when the password prompt is cancelled.
    /// </summary>
    public static string SignInCancelled => Get("SignInCancelled");
    public static string Size => Get("Size");
    public static string Upload => Get("Upload");
    public static string UploadFolder => Get("UploadFolder");

    /// <summary>A connection failure as a line for the user; <paramref name="host"/> is the server named in a host key warning.</summary>
    public static string Describe(FileEngineException error, string host = "") => error.Problem switch
    {
        FileProblem.NeedsPassword => NeedsPassword,
        FileProblem.HostKeyChanged when error.HostKey is { Revoked: true } c
            => string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyRevoked, host, c.File, c.Line),
        FileProblem.HostKeyChanged when error.HostKey is { } c
            => string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyChanged,
                host, c.KeyType, c.Fingerprint, c.File, c.Line),
        FileProblem.HostKeyChanged => HostKeyChanged,
        FileProblem.FilesOnly => FilesOnly,
        FileProblem.NoServer => NoServer,
        FileProblem.BadName => BadName,
        FileProblem.ConnectionLost => error.Detail.Length > 0 ? Lost + " (" + error.Detail + ")" : Lost,
        FileProblem.Jump when error.InnerException is JumpChainException chain
            => JumpTexts.Failed(chain),
        FileProblem.JumpBadServer => Strings.Jump_BadServer,
        _ => error.Detail.Length > 0 ? error.Detail : Failed,
    };
}
