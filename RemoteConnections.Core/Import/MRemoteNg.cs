using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace RemoteConnections.Core.Import;

/// <summary>mRemoteNG's encrypted-value formats: legacy AES-CBC, and AES, Serpent or Twofish in GCM, CCM or EAX.</summary>
public sealed class MRemoteNgCipher
{
    public const string DefaultPassword = "mR3m";

    private static readonly UTF8Encoding Strict = new(false, true);

    /// <summary>True for the legacy CBC format keyed with the MD5 of the password.</summary>
    public bool IsLegacy { get; }

    private readonly string _engine;
    private readonly string _mode;
    private readonly int _iterations;

    private const int SaltBytes = 16;
    private const int TagBits = 128;
    private const int KeyBits = 256;

    private MRemoteNgCipher(bool legacy, string engine, string mode, int iterations)
    {
        IsLegacy = legacy;
        _engine = engine;
        _mode = mode;
        _iterations = iterations;
    }

    public static MRemoteNgCipher Legacy() => new(true, "AES", "CBC", 0);

    /// <summary>Null when the file names something this build has no such cipher or mode for.</summary>
    public static MRemoteNgCipher? Aead(string engine, string mode, int iterations)
    {
        engine = engine.Trim();
        mode = mode.Trim();
        if (!engine.Equals("AES", StringComparison.OrdinalIgnoreCase) && !engine.Equals("Serpent", StringComparison.OrdinalIgnoreCase)
            && !engine.Equals("Twofish", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!mode.Equals("GCM", StringComparison.OrdinalIgnoreCase) && !mode.Equals("CCM", StringComparison.OrdinalIgnoreCase)
            && !mode.Equals("EAX", StringComparison.OrdinalIgnoreCase))
            return null;
        // Counts below 1000 are raised to 1000, so a low or zero value in the file still derives a
        // usable key.
        if (iterations < 1000)
            iterations = 1000;
        if (iterations > 5_000_000)
            return null;                                // a file asking for this is trying to stall us
        return new MRemoteNgCipher(false, engine.ToUpperInvariant(), mode.ToUpperInvariant(), iterations);
    }

    private IBlockCipher Engine() => _engine switch
    {
        "SERPENT" => new SerpentEngine(),
        "TWOFISH" => new TwofishEngine(),
        _ => new AesEngine(), // AESEngine: AES-128 for a 16-byte key, AES-192, AES-256 otherwise
    };

    private IAeadBlockCipher Mode() => _mode switch
    {
        "CCM" => new CcmBlockCipher(Engine()),
        "EAX" => new EaxBlockCipher(Engine()),
        _ => new GcmBlockCipher(Engine()),
    };

    /// <summary>
    /// GCM and EAX use a 16-byte nonce, so their stored values are three bytes longer than CCM's.
    /// </summary>
    private int NonceBytes => _mode == "CCM" ? 13 : SaltBytes; // CCM's maximum nonce; GCM and EAX take any length

    private byte[] DeriveKey(string password, byte[] salt)
    {
        var kdf = new Pkcs5S2ParametersGenerator(); // PBKDF2-HMAC-SHA1
        kdf.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(password.ToCharArray()), salt, _iterations);
        return ((KeyParameter)kdf.GenerateDerivedMacParameters(KeyBits)).GetKey();
    }

    /// <summary>The plaintext, "" when the value is empty, and null when it will not open with this password.</summary>
    public string? Decrypt(string value, string password)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        byte[] data;
        try
        {
            // Surrounding whitespace is dropped because base64 padding would otherwise fail and
            // read as a wrong password.
            data = Convert.FromBase64String(value.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
        try
        {
            // A wrong password surfaces as a failed tag, bad padding or bad UTF-8, and each of
            // these becomes null rather than an exception.
            return IsLegacy ? DecryptLegacy(data, password) : DecryptAead(data, password);
        }
        catch (Exception e) when (e is CryptoException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private string? DecryptAead(byte[] data, string password)
    {
        var nonceBytes = NonceBytes;
        // The smallest valid value is salt, nonce and a 16-byte tag with no ciphertext, which is
        // 45 bytes for CCM and 48 for GCM or EAX.
        if (data.Length < SaltBytes + nonceBytes + TagBits / 8) // salt, nonce and at least the tag
            return null;
        var salt = data[..SaltBytes];
        var nonce = data[SaltBytes..(SaltBytes + nonceBytes)];
        var payload = data[(SaltBytes + nonceBytes)..];

        IAeadBlockCipher cipher = Mode();
        // The salt serves both as the KDF salt and as the associated data, so changing the salt
        // also fails the tag.
        cipher.Init(false, new AeadParameters(new KeyParameter(DeriveKey(password, salt)), TagBits, nonce, salt));
        var output = new byte[cipher.GetOutputSize(payload.Length)];
        var n = cipher.ProcessBytes(payload, 0, payload.Length, output, 0);
        n += cipher.DoFinal(output, n); // throws InvalidCipherTextException when the tag does not verify
        return Strict.GetString(output, 0, n);
    }

    private static string? DecryptLegacy(byte[] data, string password)
    {
        // The legacy layout is a 16-byte IV and then at least one CBC block, so the length must be
        // a multiple of 16 and at least 32.
        if (data.Length < 2 * SaltBytes || data.Length % SaltBytes != 0)
            return null;
        using var aes = Aes.Create();
        aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(password));
        var plain = aes.DecryptCbc(data.AsSpan(SaltBytes), data.AsSpan(0, SaltBytes), PaddingMode.PKCS7);
        // Strict decoding rejects plaintext that a wrong key left with padding that happened to
        // look valid.
        return Strict.GetString(plain); // throws on invalid UTF-8: a wrong password whose padding happened to remove
    }

    /// <summary>The stored form: a fresh salt (and nonce) on every call.</summary>
    public string Encrypt(string text, string password)
    {
        if (IsLegacy)
        {
            using var aes = Aes.Create();
            aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(password));
            var iv = RandomNumberGenerator.GetBytes(SaltBytes);
            // The layout written here, IV and then ciphertext, is the one DecryptLegacy reads
            // back.
            var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7);
            var stored = new byte[iv.Length + encrypted.Length];
            iv.CopyTo(stored, 0);
            encrypted.CopyTo(stored, iv.Length);
            return Convert.ToBase64String(stored);
        }

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        IAeadBlockCipher mode = Mode();
        mode.Init(true, new AeadParameters(new KeyParameter(DeriveKey(password, salt)), TagBits, nonce, salt));
        var plain = Encoding.UTF8.GetBytes(text);
        var sealedBytes = new byte[mode.GetOutputSize(plain.Length)];
        var n = mode.ProcessBytes(plain, 0, plain.Length, sealedBytes, 0);
        n += mode.DoFinal(sealedBytes, n);

        // The layout is salt, nonce, then ciphertext with its tag, the same order DecryptAead
        // slices; for example, 5 plaintext bytes under GCM store 16+16+5+16 = 53 bytes.
        var output = new byte[salt.Length + nonce.Length + n];
        salt.CopyTo(output, 0);
        nonce.CopyTo(output, salt.Length);
        Array.Copy(sealedBytes, 0, output, salt.Length + nonce.Length, n);
        return Convert.ToBase64String(output);
    }
}

/// <summary>An mRemoteNG connection file read into import entries; its passwords are decrypted once the file opens.</summary>
public sealed class MRemoteNgFile
{
    public const string Namespace = "http://mremoteng.org";

    private readonly XElement _root;
    private readonly MRemoteNgCipher? _cipher;
    private readonly bool _fullFile;
    private string? _password; // the password the file opened with

    /// <summary>
    /// Locked means a cipher exists, no password has opened the file yet, and there is something to
    /// open.
    /// </summary>
    public bool IsLocked => _cipher != null && _password == null
        && (_fullFile || _encrypted.Count > 0);     // an empty credentials list is not worth a prompt

    public bool IsFullyEncrypted => _fullFile;

    public bool CipherUnknown => _cipher == null;

    /// <summary>Whether the document has the shape of an mRemoteNG connection file.</summary>
    public static bool Recognizes(XDocument document)
    {
        var root = document.Root;
        return root is { Name.LocalName: "Connections" }
            && (root.Name.NamespaceName == Namespace || root.Attribute("ConfVersion") != null
                || root.Elements().Any(e => e.Name.LocalName == "Node"));
    }

    public List<ImportEntry> Entries { get; } = new();

    public List<string> Folders { get; } = new();

    public MRemoteNgFile(XDocument document)
    {
        _root = document.Root!;
        var engine = Attribute(_root, "EncryptionEngine");
        // A file without EncryptionEngine uses the legacy format; when KdfIterations is missing or
        // unreadable, 1000 is used.
        _cipher = engine == null
            ? MRemoteNgCipher.Legacy()
            : MRemoteNgCipher.Aead(engine, Attribute(_root, "BlockCipherMode") ?? "GCM", int.TryParse(
                Attribute(_root, "KdfIterations"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var iterations)
                ? iterations : 1000);
        _fullFile = string.Equals(Attribute(_root, "FullFileEncryption"), "true", StringComparison.OrdinalIgnoreCase);

        if (_cipher != null && Opens(MRemoteNgCipher.DefaultPassword))
            _password = MRemoteNgCipher.DefaultPassword; // the overwhelmingly common case, opened with no prompt

        // A fully encrypted file has no readable nodes until it opens, so nothing is read here
        // while it is still locked.
        if (_fullFile)
        {
            if (_password != null)
                ReadEncryptedList();
        }
        else
            Read(_root.Elements(), "");
    }

    /// <summary>
    /// Each entry is kept with its ciphertext so that a later Unlock can fill in passwords without
    /// reading the file again.
    /// </summary>
    private readonly List<(ImportEntry Entry, string Cipher)> _encrypted = new();

    private static string? Attribute(XElement element, string name) =>
        element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>Whether one secret in the file, or one node, will decrypt with this password.</summary>
    private bool Opens(string password)
    {
        if (_cipher == null)
            return false;
        var protectedSet = Attribute(_root, "Protected");
        // When the file has a Protected marker, decrypting it to either known text is the quickest
        // test that the password is right.
        if (protectedSet is { Length: > 0 })
            return _cipher.Decrypt(protectedSet, password) is "ThisIsNotProtected" or "ThisIsProtected";
        if (_fullFile)
        {
            // Under full file encryption the root's text is the ciphertext of the whole list.
            var rest = _cipher.Decrypt(_root.Value, password);
            return rest != null && rest.Length > 0;
        }
        // No "Protected" set (some exports and hand edits): test any password present rather than show nothing to
        // a user who did type the right one.
        var first = _root.Descendants().Select(n => Attribute(n, "Password")).FirstOrDefault(p => !string.IsNullOrEmpty(p));
        // With no stored password to test, any password is accepted.
        return first == null || _cipher.Decrypt(first, password) != null;
    }

    /// <summary>
    /// Opens the file's secrets with this password: decrypting them, or reading the encrypted list itself. True
    /// when it opens; false for a wrong password or a cipher this build cannot run.
    /// </summary>
    public bool Unlock(string password)
    {
        if (_cipher == null)
            return false;
        // Once the file is open, a second Unlock changes nothing, so the entries are not read
        // twice.
        if (_password != null)
            return true;
        if (!Opens(password))
            return false;
        _password = password;
        if (_fullFile)
            ReadEncryptedList();
        else
            foreach (var (entry, cipher) in _encrypted)
                Reveal(entry, cipher);
        return true;
    }

    private void Reveal(ImportEntry entry, string cipher)
    {
        var plain = _cipher?.Decrypt(cipher, _password!);
        // A value that fails to decrypt leaves the entry flagged as encrypted instead of clearing
        // it.
        if (plain != null) // connections.xml stores an absent password as the encryption of "" rather than as ""
        {
            entry.Password = plain.Length > 0 ? plain : null;
            entry.PasswordEncrypted = false;
        }
    }

    /// <summary>Under full file encryption the root node's text is one encrypted blob of nodes.</summary>
    private void ReadEncryptedList()
    {
        var plain = _cipher?.Decrypt(_root.Value.Trim(), _password!);
        if (plain == null || plain.Length == 0)
            return;
        // DTDs and external resolution are turned off for the decrypted text, and the fragment
        // level allows several top-level Node elements.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, ConformanceLevel = ConformanceLevel.Fragment };
        try
        {
            var list = new XElement("wrapper");
            using var reader = XmlReader.Create(new StringReader(plain), settings,
                new XmlParserContext(null, NamespaceManager(), null, XmlSpace.None));
            reader.MoveToContent();
            while (!reader.EOF)
                if (reader.NodeType == XmlNodeType.Element)
                    list.Add(XNode.ReadFrom(reader));
                else
                    reader.Read();
            Read(list.Elements(), "");
        }
        catch (XmlException)
        {
            // The decrypted text is not a readable list of nodes.
        }
    }

    private static XmlNamespaceManager NamespaceManager()
    {
        var namespaces = new XmlNamespaceManager(new NameTable());
        namespaces.AddNamespace("mrng", Namespace);
        return namespaces;
    }

    /// <summary>What a setting is in effect as: taken from the nearest enclosing folder that has one set.</summary>
    private static string Setting(XElement node, string name)
    {
        // The walk stops at the first non-Node ancestor, so a setting inherited all the way to the
        // root becomes an empty string.
        for (var current = node; current is { Name.LocalName: "Node" }; current = current.Parent)
            if (!string.Equals(Attribute(current, "Inherit" + name), "true", StringComparison.OrdinalIgnoreCase))
                return Attribute(current, name) ?? "";
        return "";
    }

    private void Read(IEnumerable<XElement> nodes, string folder)
    {
        foreach (var node in nodes.Where(n => n.Name.LocalName == "Node"))
        {
            var name = (Attribute(node, "Name") ?? "").Trim();
            if (string.Equals(Attribute(node, "Type"), "Container", StringComparison.OrdinalIgnoreCase))
            {
                var path = folder.Length == 0 ? name : folder + "/" + name;
                if (name.Length == 0)
                    path = folder; // the unnamed root: its contents are top level
                else
                    Folders.Add(path);
                Read(node.Elements(), path);
            }
            else
            {
                Add(node, name, folder);
                Read(node.Elements(), folder); // nodes nested under a connection stay in its folder
            }
        }
    }

    private void Add(XElement node, string name, string folder)
    {
        var source = (Attribute(node, "Protocol") ?? "").Trim();
        var type = source.ToUpperInvariant() switch
        {
            "RDP" => ConnectionType.Rdp,
            "SSH1" or "SSH2" => ConnectionType.Ssh,
            "TELNET" => ConnectionType.Telnet,
            "VNC" or "ARD" => ConnectionType.Vnc,
            _ => (ConnectionType?)null, // HTTP, ICA, RAS and the rest: no matching type
        };
        var host = (Attribute(node, "Hostname") ?? "").Trim();
        var port = int.TryParse(Attribute(node, "Port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
                   && p is > 0 and < 65536 ? p : 0;
        var user = Setting(node, "Username").Trim();
        var domain = Setting(node, "Domain").Trim();
        if (type is ConnectionType.Rdp)
        {
            // An RDP connection carries its domain in the user and a non-default port on the host.
            user = RdmFile.WithDomain(user, domain);
            // A port is added only when the host does not already carry one, so a port is never
            // doubled.
            if (port > 0 && port != ImportSet.RdpPort && host.Length > 0 && HostPort.Split(host).Port == 0)
                host = HostPort.Join(host, port);
            port = 0;
        }
        else if (type is not null)
        {
            // A port written into the Hostname as "host:port" wins over the Port attribute.
            var (split, suffix) = HostPort.Split(host);
            if (suffix > 0)
            {
                host = split;
                port = suffix;
            }
            // Dropping a port equal to the protocol default keeps the entry independent of how the
            // export wrote it.
            if (port == ConnectionTypes.DefaultPort(type.Value))
                port = 0;
        }
        var entry = new ImportEntry
        {
            Name = name.Length > 0 ? name : host,
            Folder = folder,
            Type = type,
            SourceType = source,
            Format = ImportFormat.MRemoteNG,
            Host = host,
            Port = port,
            User = user,
        };
        var cipher = Setting(node, "Password");
        // No password is kept for a protocol with no matching type.
        if (cipher.Length > 0 && type != null)
        {
            entry.PasswordEncrypted = true;
            if (_cipher != null)
            {
                _encrypted.Add((entry, cipher));
                // Entries read before the file opens are revealed later by Unlock.
                if (_password != null)
                    Reveal(entry, cipher); // the file is already open, as with the default password
            }
        }
        Entries.Add(entry);
    }
}
