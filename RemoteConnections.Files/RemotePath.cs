namespace RemoteConnections.Files;

/// <summary>Paths on the server: POSIX, "/" between names, whatever this machine uses.</summary>
public static class RemotePath
{
    /// <summary>A name in a folder; "/" and "x" give "/x", "/a" and "x" give "/a/x".</summary>
    public static string Join(string folder, string name) =>
        folder.Length == 0 ? name : folder.EndsWith('/') ? folder + name : folder + "/" + name;

    /// <summary>The folder above; the root is its own parent, and a trailing "/" is not a level.</summary>
    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        return slash <= 0 ? "/" : trimmed[..slash];
    }
}
