using System.Security.Cryptography;
using System.Text;

namespace RemoteConnections.Core.Terminal;

/// <summary>The host keys known to the SSH client, in the OpenSSH known_hosts format.
/// A changed key or a @revoked one is reported as such.</summary>
public sealed class KnownHosts {
  public KnownHosts(string path) => Path = path;

  public string Path { get; }

  /// <summary>The file settings point to; set once when the host starts, before any connection.</summary>
  public static string UserFile { get; set; } = DefaultPath;

  /// <summary>The standard location every tool reads and writes.</summary>
  public static string DefaultPath {
    get {
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      return System.IO.Path.Combine(home, ".ssh", "known_hosts");
    }
  }

  /// <summary>The database a server link checks against.</summary>
  public static KnownHosts ForUser() => new(UserFile);

  /// <summary>The host field OpenSSH stores: the host alone on port 22, <c>[host]:port</c>
  /// elsewhere, lower-cased (host names are matched case-insensitively).</summary>
  public static string HostName(string host, int port) => port == 22
      ? host.Trim().ToLowerInvariant()
      : $"[{host.Trim().ToLowerInvariant()}]:{port}";

  /// <summary>The algorithm name inside an SSH public key blob (the string that starts it).
  /// Empty when the blob is not one.</summary>
  public static string KeyType(byte[] key) {
    if (key.Length < 4) return "";
    // Big-endian length prefix of the first SSH string; a top bit set makes it negative, which the
    // check below rejects.
    int length = (key[0] << 24) | (key[1] << 16) | (key[2] << 8) | key[3];
    // Bytes 00 00 00 0B then "ssh-ed25519" give length 11, needing at least 15 bytes in all.
    return length <= 0 || length > key.Length - 4
        ? ""
        : Encoding.ASCII.GetString(key, 4, length);
  }

  /// <summary>The identification OpenSSH prints next to a fingerprint: raw SSH wire names carry
  /// suffixes (<c>ssh-ed25519</c>), the client never does (<c>ED25519</c>). A type the client
  /// did not name keeps its own spelling.</summary>
  public static string DisplayType(string keyType) => keyType switch {
    "ssh-ed25519" or "ssh-ed25519-cert-v01@openssh.com" => "ED25519",
    "sk-ssh-ed25519@openssh.com" or "sk-ssh-ed25519-cert-v01@openssh.com" => "ED25519-SK",
    "sk-ecdsa-sha2-nistp256@openssh.com" or "sk-ecdsa-sha2-nistp256-cert-v01@openssh.com" => "ECDSA-SK",
    "ssh-rsa" or "rsa-sha2-256" or "rsa-sha2-512" or "ssh-rsa-cert-v01@openssh.com" => "RSA",
    "ssh-dss" or "ssh-dss-cert-v01@openssh.com" => "DSA",
    _ when keyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal) => "ECDSA",
    _ => keyType,
  };

  /// <summary>What the file knows for this server's key. A key of another type than the one
  /// offered is not a change: a server may have several keys and offers one.
  /// Trust is per key; the other lines excuse nothing.</summary>
  public HostKeyVerdict Check(string host, int port, byte[] key, out int line) {
    string name = HostName(host, port);
    string type = KeyType(key);
    string blob = Convert.ToBase64String(key);
    // Holds the file line of the first same-type entry with another key; zero means none was seen.
    int changedLine = 0;
    bool trusted = false;
    line = 0;
    foreach (Entry entry in Entries()) {
      if (!entry.Matches(name)) continue;
      // The base64 of the offered blob is compared as text, so a line whose key is encoded
      // differently does not count as the same key.
      bool sameKey = entry.Key == blob;
      if (entry.Marker == "@revoked") {
        // Only the revoked key itself stops the connection.
        if (sameKey) { line = entry.Number; return HostKeyVerdict.Revoked; }
        continue;
      }

      // Lines under other markers describe no host key of their own and neither trust nor change
      // anything.
      if (entry.Marker.Length > 0) continue; // other markers are not host keys

      if (sameKey) trusted = true;
      else if (entry.Type == type && changedLine == 0) changedLine = entry.Number;
    }
    // A matching key anywhere wins over a different key of the same type on another line, so
    // adding a key never needs removing the old one.
    if (trusted) return HostKeyVerdict.Known;
    if (changedLine > 0) { line = changedLine; return HostKeyVerdict.Changed; }
    return HostKeyVerdict.New;
  }

  /// <summary>The key types the file records for this server; what to offer first in the hope
  /// of answering from it rather than prompting.</summary>
  public IReadOnlyList<string> KnownTypes(string host, int port) {
    string name = HostName(host, port);
    return Entries()
        .Where(e => e.Marker.Length == 0 && e.Matches(name))
        .Select(e => e.Type)
        .Distinct()
        .ToList();
  }

  /// <summary>Records an accepted key as OpenSSH writes it itself: one line appended at the end,
  /// after a line break when the file's last line lacks one.</summary>
  public void Add(string host, int port, byte[] key) {
    string? directory = System.IO.Path.GetDirectoryName(this.Path);
    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    string separator = "";
    if (File.Exists(this.Path)) {
      // The last byte alone decides whether a line break is prepended; an empty file gets none.
      using var file = File.OpenRead(this.Path);
      if (file.Length > 0) {
        file.Seek(-1, SeekOrigin.End);
        if (file.ReadByte() != '\n') separator = "\n";
      }
    }
    // UTF-8 without a byte order mark, so the appended line adds no BOM bytes.
    File.AppendAllText(this.Path, $"{separator}{HostName(host, port)} {KeyType(key)} {Convert.ToBase64String(key)}\n",
        new UTF8Encoding(false));
  }

  /// <summary>One host key line of the file.</summary>
  private sealed record Entry(int Number, string Marker, string Hosts, string Type, string Key) {
    /// <summary>Comma separated patterns, <c>!</c> negates; a negated match fails the whole entry.</summary>
    public bool Matches(string name) {
      // A hashed field commits to exactly one name and holds no patterns or negation.
      if (Hosts.StartsWith("|1|", StringComparison.Ordinal)) return HashedMatches(Hosts, name);
      bool matched = false;
      foreach (string raw in Hosts.Split(',')) {
        if (raw.Length == 0) continue;
        bool negated = raw[0] == '!';
        string pattern = negated ? raw[1..] : raw;
        // Patterns are lower-cased here because the name from HostName already is.
        if (!Glob(pattern.ToLowerInvariant(), name)) continue;
        // One negated hit rejects the entry even when an earlier pattern matched.
        if (negated) return false;
        matched = true;
      }
      return matched;
    }
  }

  /// <summary>Every host key line, in file order.</summary>
  private IEnumerable<Entry> Entries() {
    if (!File.Exists(this.Path)) yield break;
    int number = 0;
    foreach (string raw in File.ReadLines(this.Path)) {
      number++;
      string line = raw.Trim();
      if (line.Length == 0 || line[0] == '#') continue;
      // Tabs and runs of spaces both separate fields; anything after the key field, such as a
      // comment, is dropped.
      string[] fields = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
      string marker = "";
      int index = 0;
      if (fields.Length > 0 && fields[0].StartsWith('@')) marker = fields[index++];
      // Lines with fewer than three fields after the marker are skipped, yet keep their place in
      // the numbering.
      if (fields.Length - index >= 3) yield return new Entry(number, marker, fields[index], fields[index + 1], fields[index + 2]);
    }
  }

  /// <summary>A hashed host field: <c>|1|</c> salt hmac for the plain name it commits to.</summary>
  private static bool HashedMatches(string hashed, string name) {
    string[] parts = hashed.Split('|');
    // "|1|salt|hmac" splits into four parts with an empty first one.
    if (parts.Length != 4) return false;
    try {
      byte[] salt = Convert.FromBase64String(parts[2]);
      byte[] digest = Convert.FromBase64String(parts[3]);
      // The HMAC key is the salt and the message is the name as HostName builds it, bracketed form
      // included.
      return CryptographicOperations.FixedTimeEquals(HMACSHA1.HashData(salt, Encoding.ASCII.GetBytes(name)), digest);
    } catch (FormatException) {
      return false;
    }
  }

  /// <summary>OpenSSH host patterns: <c>*</c> any run, <c>?</c> a single character.</summary>
  private static bool Glob(string pattern, string text) {
    // On a mismatch after a star, the star takes one more character and matching resumes from
    // there.
    int p = 0, t = 0, wildcard = -1, resume = 0;
    while (t < text.Length) {
      if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t])) { p++; t++; }
      else if (p < pattern.Length && pattern[p] == '*') { wildcard = p++; resume = t; }
      else if (wildcard >= 0) { p = wildcard + 1; t = ++resume; }
      else return false;
    }
    while (p < pattern.Length && pattern[p] == '*') p++;
    // Trailing stars match the empty rest, so "web*" matches "web".
    return p == pattern.Length;
  }
}
