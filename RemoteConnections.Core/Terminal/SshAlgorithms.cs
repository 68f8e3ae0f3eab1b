namespace RemoteConnections.Core.Terminal;

/// <summary>The algorithm choices of the SSH transport: what is never offered, and the legacy
/// sets that are offered only when the host asks for them.</summary>
public static class SshAlgorithms {
  /// <summary>The host key algorithms to offer for a key type the known hosts file records:
  /// an RSA key may be verified under any of its signature algorithms.</summary>
  public static IReadOnlyList<string> HostKeyAlgorithmsFor(string keyType) => keyType == "ssh-rsa"
      ? ["rsa-sha2-512", "rsa-sha2-256", "ssh-rsa"]
      : [keyType];

  /// <summary>What from the host's point of view may be offered: SHA-1 exchange, keys, ciphers
  /// and MACs only by request.</summary>
  public static bool Offered(string name, IReadOnlySet<string> legacySet, bool legacy) =>
      !NeverOffered.Contains(name) && (legacy || !legacySet.Contains(name));

  /// <summary>
  /// Ordinal comparison: algorithm names are matched exactly, case included.
  /// </summary>
  private static HashSet<string> Set(params string[] names) => new(names, StringComparer.Ordinal);

  // Never offered, whatever the host says.
  public static readonly IReadOnlySet<string> NeverOffered = Set(
      "ssh-dss", "ssh-dss-cert-v01@openssh.com", "ssh-rsa-cert-v01@openssh.com",
      "aes192-cbc", "blowfish-cbc", "cast128-cbc", "arcfour", "arcfour128", "arcfour256",
      "twofish-cbc", "twofish128-cbc", "twofish256-cbc", "hmac-sha1-etm@openssh.com", "hmac-sha1-96",
      "hmac-md5", "hmac-md5-96", "hmac-md5-etm@openssh.com", "hmac-ripemd160");

  /// <summary>
  /// SHA-1 exchange methods, offered only when the host is marked legacy.
  /// </summary>
  public static readonly IReadOnlySet<string> LegacyKeyExchange = Set(
      "diffie-hellman-group1-sha1", "diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1");

  /// <summary>
  /// The SHA-1 signature of an RSA host key; rsa-sha2-256 and rsa-sha2-512 stay usable without
  /// legacy.
  /// </summary>
  public static readonly IReadOnlySet<string> LegacyHostKeys = Set(
      "ssh-rsa");

  /// <summary>
  /// Applies to the client's own keys, separately from the host key set.
  /// </summary>
  public static readonly IReadOnlySet<string> LegacyPublicKeys = Set("ssh-rsa");
  public static readonly IReadOnlySet<string> LegacyCiphers = Set(
      "aes128-cbc", "aes256-cbc", "3des-cbc");

  /// <summary>
  /// Plain hmac-sha1; its truncated and etm forms are never offered at all.
  /// </summary>
  public static readonly IReadOnlySet<string> LegacyMacs = Set(
      "hmac-sha1");

  /// <summary>The default file names OpenSSH offers without asking.</summary>
  public static IReadOnlyList<string> DefaultKeyFiles(string home) =>
      new[] { "id_ed25519", "id_ecdsa", "id_rsa" }
          .Select(name => Path.Combine(home, ".ssh", name))
          .ToList();
}
