/*
 * Shows the sign-in dialog for a connection and stores the typed password when that is allowed.
 * Ask works out whether another user may be typed and which user is fixed, then passes the result
 * to Remember. Remember stores only when Remember is checked and CanRemember agrees, and Key picks
 * the credential name. For Rdp that name is the typed user; for every other kind it is the
 * settings' PasswordKey.
 */
using System.Windows;
using RemoteConnections.Core;

namespace RemoteConnections.Sessions;

/// <summary>Entered when a connection fails to sign in -- or when one is asked for without being given.</summary>
/// <remarks>
/// The typed password is saved only when Remember is checked.
/// </remarks>
public sealed record SignIn(string User, string Password, bool Remember);

public static class SignIns
{
    public static SignIn? Ask(Window owner, Core.Connection connection, ConnectionSettings settings, string? user, string? message)
    {
        // Only Vnc and Ftp let a user other than the configured one be typed.
        bool otherUser = settings.Type is ConnectionType.Vnc or ConnectionType.Ftp;
        // Rdp takes any user. With a password key, the trimmed configured user is fixed; otherwise
        // no user is fixed.
        string? fixedUser = settings.Type == ConnectionType.Rdp ? SignInDialog.AnyUser
                          : settings.HasPasswordKey ? settings.User.Trim() : null;

        var typed = SignInDialog.Ask(owner, connection.Name, user, message, otherUser, fixedUser, UserHint(settings.Type));

        if (typed is not null)
        {
            Remember(settings, typed);
        }

        return typed;
    }

    public static string UserHint(ConnectionType type) => type switch
    {
        ConnectionType.Rdp => Resources.Strings.OtherUser_Placeholder,
        ConnectionType.Vnc => Resources.Strings.Editor_VncUserPlaceholder,
        ConnectionType.Ftp => Resources.Strings.Editor_FtpUserPlaceholder,
        ConnectionType.Telnet => Resources.Strings.Editor_TelnetUserPlaceholder,
        _ => Resources.Strings.Editor_SshUserPlaceholder,
    };

    public static bool CanRemember(ConnectionSettings settings, string typedUser)
    {
        // For example, Rdp with " admin " is rememberable, while other kinds need a password key
        // and a case-insensitive match, so "Root" against "root" passes.
        return settings.Type == ConnectionType.Rdp
             ? typedUser.Trim().Length > 0
             : settings.HasPasswordKey && string.Equals(typedUser.Trim(), settings.User.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static string Key(ConnectionSettings settings, string typedUser)
    {
        return settings.Type == ConnectionType.Rdp ? typedUser.Trim() : settings.PasswordKey;
    }

    // Returns false when the password isn't stored.
    internal static bool Remember(ConnectionSettings settings, SignIn typed)
    {
        // Short-circuits, so the credential store is written only when both checks pass, and the
        // result is then Set's own.
        return typed.Remember
            && CanRemember(settings, typed.User)
            && Platform.CredentialStore.Set(Key(settings, typed.User), typed.Password);
    }
}
