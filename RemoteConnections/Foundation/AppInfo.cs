using System.IO;
using System.Reflection;

namespace RemoteConnections.Foundation;

/// <summary>
/// The app's identity: its name, version, copyright and folders.
/// </summary>
public static class AppInfo
{
    /// <summary>The name the app goes by.</summary>
    public const string Name = "BelsaRel Connect";
    /// <summary>The window title.</summary>
    public const string WindowName = "Connect";

    /// <summary>Settings folder name.</summary>
    public const string Id = "BelsaRel Remote Connections";

    /// <summary>The folder settings default to (Windows's
    /// <c>ApplicationData</c>, Roaming).</summary>
    public static string DefaultSettingsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Id);

    /// <summary>The assembly the version and copyright are read from.</summary>
    private static readonly Assembly App = typeof(AppInfo).Assembly;

    /// <summary>The build's own version, formatted by <see cref="Format"/>.</summary>
    /// <remarks>
    /// A zero build collapses "2.4.0" to "2.4", while "3.0.1" stays three fields;
    /// the revision follows in parentheses whenever it is defined.
    /// </remarks>
    public static string Version { get; } = Format(App.GetName().Version ?? new Version(1, 0, 0, 1));

    /// <summary>
    /// The settings folder currently in use, <see cref="DefaultSettingsFolder"/>
    /// unless set otherwise.
    /// </summary>
    public static string SettingsFolder { get; internal set; } = DefaultSettingsFolder;

    /// <summary>
    /// The app's per-machine (local) data folder — Windows's <c>LocalApplicationData</c>.
    /// </summary>
    public static string LocalFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Id);

    /// <inheritdoc cref="Version"/>
    public static string Format(Version version)
    {
        // A build of 0, or -1 when the version has only two fields, is dropped. For example, 2.4.0
        // gives "2.4" and 3.0.1 gives "3.0.1".
        string text = version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
        return version.Revision >= 0 ? $"{text} ({version.Revision})" : text;
    }

    /// <summary>The assembly's copyright, or empty when it has none.</summary>
    public static string Copyright { get; } = System.Reflection.CustomAttributeExtensions
        .GetCustomAttribute<AssemblyCopyrightAttribute>(App)?.Copyright ?? "";
}
