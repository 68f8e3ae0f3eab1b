/*
 * Reads each string table's .cs accessor and its .resx file from the repository. It checks that
 * every key the code asks for has a non-blank value with the expected placeholders. Placeholders
 * says how many format arguments each key's callers pass, and keys not listed there must have
 * none.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RemoteConnections.Tests.Core;

/// <summary>
/// The app's string tables, read from disk: every key its Strings class asks for is there, worded,
/// with as many placeholders as the format calls pass.
/// </summary>
public class ResourceKeysTests
{
    /// <summary>Keys whose callers pass format arguments, by argument count; every other key has none.</summary>
    static readonly Dictionary<string, int> Placeholders = new[]
    {
        (1, "About_Title About_Version Certificate_Fingerprint Certificate_Unverified Empty_ManySelected Error_Unexpected"
            + " Folder_ConnectAll Folder_Count Help_AppHelp Jump_Failed Jump_NoServer Jump_NotFound Location_NotFound"
            + " Location_Overlaps Location_RemoveQuestion Quit_Many Session_Connecting SettingsSync_AskTitle"
            + " SettingsSync_LastSyncedToday Settings_Points Settings_RenameQuestion Settings_TerminalNote"
            + " SignIn_RememberOwnUser SignIn_Title Terminal_Name Update_Available Update_CriticalText Update_CriticalTitle"
            + " Update_InstallText Update_InstallTitle Update_UpToDate Update_UpToDateText Vnc_Lost Vnc_Unreachable"
            + " Vnc_Unsupported DeleteMany DeleteOne NewFolderMessage RenameMessage Import_CannotDecrypt Import_Done"
            + " Import_DonePasswords Import_Empty Import_JumpHostMissing Import_NotRecognized Import_PasswordsEncrypted"
            + " Import_PasswordsReadable Import_Selected Import_Unreadable"),
        (2, "Copied SettingsSync_LastSyncedOn Settings_RenameNote Settings_RenameNoteOne Terminal_PasswordPrompt Update_Text"),
        (3, "Terminal_CannotReach Terminal_HostKeyRevoked"),
        (5, "Terminal_HostKeyChanged"),
    }.SelectMany(group => group.Item2.Split(' ').Select(key => (key, group.Item1))).ToDictionary(p => p.key, p => p.Item2);

    [Theory]
    [InlineData("Resources/Strings")]
    [InlineData("Files/FileStrings")]
    [InlineData("Import/ImportStrings")]
    public void EveryKeyIsWorded(string table)
    {
        var app = Path.Combine(RepoRoot(), "RemoteConnections");
        // Collects the string literal from each Get("...") or GetString("...") call in the .cs
        // file.
        var keys = Regex.Matches(File.ReadAllText(Path.Combine(app, table + ".cs")), @"Get(?:String)?\(""(\w+)""")
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        // A repeated name attribute in the .resx makes ToDictionary throw, which fails the test.
        var values = XDocument.Load(Path.Combine(app, table + ".resx")).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

        Assert.NotEmpty(keys);
        foreach (var key in keys)
        {
            Assert.True(values.TryGetValue(key, out var text), $"{table} lacks {key}");
            Assert.False(string.IsNullOrWhiteSpace(text), $"{key} is blank");
            // Placeholder indices are collected once each and sorted, with any format after them
            // allowed. They must run exactly from 0 to count - 1, so Terminal_HostKeyChanged needs
            // {0} through {4}, and a text that uses {0} and {2} without {1} fails.
            var indices = Regex.Matches(text!, @"\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
            // GetValueOrDefault gives 0 for an unlisted key, so Range(0, 0) is empty and any
            // placeholder fails.
            Assert.Equal(Enumerable.Range(0, Placeholders.GetValueOrDefault(key)), indices);
        }
    }

    static string RepoRoot()
    {
        // Climbs from the test output folder to the first folder holding RemoteConnections.sln,
        // and throws once it passes the root without finding it.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RemoteConnections.sln")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("RemoteConnections.sln");
        return dir.FullName;
    }
}
