using System.Globalization;

namespace RemoteConnections.Core;

// One SSH connection on the way to the final host.
public sealed record JumpHop(string Name, string Path, string Host, int Port, string User, string IdentityFile, bool Legacy)
{
    public string PasswordKey => SshFile.PasswordKey(User, Host);

    /// <summary>
    /// Port 22 is left out; for example a user, host h and port 2222 show as "name (user@h:2222)".
    /// </summary>
    public string Shown =>
        $"{Name} ({(User.Length > 0 ? User + "@" : "")}{Host}{(Port == 22 ? "" : ":" + Port.ToString(CultureInfo.InvariantCulture))})";

    // The user goes on an ssh command line too: no leading '-', no whitespace or control characters.
    public bool IsUsable => JumpHosts.IsSafeHost(Host) && PortForward.IsPort(Port) && !User.StartsWith('-')
        && !User.Any(c => char.IsControl(c) || char.IsWhiteSpace(c));
}
