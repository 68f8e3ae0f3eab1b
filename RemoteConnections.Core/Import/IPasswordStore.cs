namespace RemoteConnections.Core.Import;

/// <summary>Where imported passwords are kept.</summary>
public interface IPasswordStore
{
    /// <summary>Whether a password is already saved under this key.</summary>
    bool Has(string key);

    /// <summary>Saves a password under this key.</summary>
    bool Save(string key, string password);
}
