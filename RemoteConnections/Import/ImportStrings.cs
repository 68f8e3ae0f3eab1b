/*
 * Supplies the import feature's localized text. Each property looks up a named entry in the
 * embedded resource table for the current UI culture on every read, so a change of culture shows
 * on the next access. Format then fills placeholders in such text.
 */
using System.Globalization;

namespace RemoteConnections.Import;

internal static class ImportStrings
{
    /// <summary>
    /// A missing entry yields its own key, so an untranslated string shows as "Import_Done" rather
    /// than null.
    /// </summary>
    static string Get(string name) =>
        s_resources.GetString(name, CultureInfo.CurrentUICulture) ?? name;

    /// <summary>
    /// Uses CurrentCulture for numbers and dates, not the UI language; a placeholder index beyond
    /// the values given throws FormatException.
    /// </summary>
    public static string Format(string text, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, text, values);

    /// <summary>
    /// The base name must match the embedded resource's manifest name in this assembly; if no table
    /// is found at all, GetString throws instead of falling back.
    /// </summary>
    private static readonly System.Resources.ResourceManager s_resources = new(
        "RemoteConnections.Import.ImportStrings",
        typeof(ImportStrings).Assembly);

    /// <summary>
    /// Every key is the property name prefixed with "Import_".
    /// </summary>
    public static string AllFiles => Get("Import_AllFiles");
    public static string Button => Get("Import_Button");
    public static string CannotDecrypt => Get("Import_CannotDecrypt");
    public static string Done => Get("Import_Done");
    public static string DonePasswords => Get("Import_DonePasswords");
    public static string Empty => Get("Import_Empty");
    public static string Existing => Get("Import_Existing");
    public static string FileTypes => Get("Import_FileTypes");
    public static string FormatMRemoteNg => Get("Import_FormatMRemoteNg");
    public static string FormatRdm => Get("Import_FormatRdm");
    public static string FormatRdp => Get("Import_FormatRdp");
    public static string FormatSshConfig => Get("Import_FormatSshConfig");
    public static string InFile => Get("Import_InFile");
    public static string Into => Get("Import_Into");
    public static string JumpHost => Get("Import_JumpHost");
    public static string JumpHostMissing => Get("Import_JumpHostMissing");
    public static string Locked => Get("Import_Locked");
    public static string LockedList => Get("Import_LockedList");
    public static string Menu => Get("Import_Menu");
    public static string NotRecognized => Get("Import_NotRecognized");
    public static string NotSupported => Get("Import_NotSupported");
    public static string PasswordsEncrypted => Get("Import_PasswordsEncrypted");
    public static string PasswordsReadable => Get("Import_PasswordsReadable");
    public static string SelectAll => Get("Import_SelectAll");
    public static string Selected => Get("Import_Selected");
    public static string SshConfigMenu => Get("Import_SshConfigMenu");
    public static string Title => Get("Import_Title");
    public static string Unlock => Get("Import_Unlock");
    public static string Unreadable => Get("Import_Unreadable");
    public static string WrongPassword => Get("Import_WrongPassword");
}
