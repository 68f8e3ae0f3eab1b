using RemoteConnections.Core.Import;
using RemoteConnections.Platform;

namespace RemoteConnections.Import;

/// <summary>Saves imported passwords in the user's own credential store.</summary>
internal sealed class CredentialPasswords : IPasswordStore
{
    /// <summary>The one shared instance - the store needs no setup.</summary>
    public static readonly CredentialPasswords Shared = new();

    public bool Has(string key) => CredentialStore.Has(key);

    /// <summary>
    /// Returns whether the credential store accepted the password.
    /// </summary>
    public bool Save(string key, string password) => CredentialStore.Set(key, password);
}
