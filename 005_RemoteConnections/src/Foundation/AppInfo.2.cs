using System.IO;
using System.Reflection;

namespace RemoteConnections.Foundation;

/// <summary>App identity. The settings folder follows the application
/// identifier.</summary>
public static class AppInfo
{
    private static readonly Assembly App = typeof(AppInfo).Assembly;

    public const string Name = "BelsaRel Connect";
    /// <summary>Application identifier, also the settings folder name.</summary>
    public const string Id = "BelsaRel Remote Connections";
    public static string Version { get; } = Format(App.GetName().Version ?? new Version(1, 0, 0, 1));
    public static string Copyright { get; } = App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>Shown as major.minor.build, with the revision in parentheses
    /// when available.</summary>
    public static string Format(Version version)
    {
        string number = version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
        // Revision is -1 when the version has fewer than four parts, and then no parentheses are
        // added.
        return version.Revision >= 0 ? $"{number} ({version.Revision})" : number;
    }

    /// <summary>Folder where the settings are stored.</summary>
    public static string SettingsFolder { get; internal set; } = DefaultSettingsFolder;

    /// <summary>
    /// Changing Id moves the settings folder, so existing settings would no longer be found.
    /// </summary>
    public static string DefaultSettingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Id);

    /// <summary>Per-machine local data folder.</summary>
    public static string LocalFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Id);
}
