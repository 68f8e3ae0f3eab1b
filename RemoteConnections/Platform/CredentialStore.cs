namespace RemoteConnections.Platform;

/// <summary>
/// Saved passwords, filed under the connections' password keys in Windows' Credential Manager.
/// </summary>
internal static class CredentialStore
{
    /// <summary>Every target the app writes starts with this, so its entries are told from others'.</summary>
    private const string Prefix = "BelsaRel Remote Connections:";

    /// <summary>Where the passwords live; Windows' Credential Manager unless replaced.</summary>
    internal static ICredentialBackend Backend { get; set; } = new WindowsCredentials();

    public static bool Has(string key) => Password(key) is not null;

    /// <summary>The saved password, or null when there is none or it can't be read.</summary>
    public static string? Password(string key)
    {
        try
        {
            // An entry saved with an empty password is no saved password.
            string value = Backend.Read(Prefix + key);
            return value.Length > 0 ? value : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Saves the password, or deletes it when null or empty; false when that failed.</summary>
    public static bool Set(string key, string? password)
    {
        try
        {
            if (string.IsNullOrEmpty(password))
            {
                Backend.Delete(Prefix + key);
                return true;
            }
            Backend.Write(Prefix + key, key, password);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Moves a user's Remote Desktop password, filed under the name itself, to the new name. Those
    /// filed as "name@host" stay: their connections keep the old user.
    /// </summary>
    public static void Rename(string oldName, string newName)
    {
        if (oldName.Length == 0) return;
        // Credential Manager tells no case apart: a change of case alone wrote over the same entry,
        // which a delete of the old name would remove.
        if (Password(oldName) is { } password && Set(newName, password)
            && !string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            Set(oldName, null);
    }
}
