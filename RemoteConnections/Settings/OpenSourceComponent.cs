using System.IO;

namespace RemoteConnections.Settings;

/// <summary>
/// One third-party component the acknowledgements list, with the licence text the assembly embeds
/// for it under "RemoteConnections.Licenses.&lt;file name&gt;".
/// </summary>
public sealed record OpenSourceComponent(string Name, string Purpose, string License, string Website, string LicenseFileName)
{
    /// <summary>
    /// Read from the assembly on every call; a missing resource gives an empty text rather than an
    /// error, so the window still opens.
    /// </summary>
    public string Text
    {
        get
        {
            using Stream? stream = typeof(OpenSourceComponent).Assembly
                .GetManifestResourceStream("RemoteConnections.Licenses." + LicenseFileName);
            if (stream is null) return "";
            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
    }
}
