using System.Security.Cryptography;

namespace RemoteConnections.Direct;

/// <summary>
/// Tells whether a downloaded installer is the one the update file describes and is signed with
/// the update key: ECDSA P-256 over the installer's bytes with SHA-256, the signature DER-encoded.
/// </summary>
public static class UpdateSignature
{
    /// The public half of the update key, as SubjectPublicKeyInfo. Its private half signs the
    /// installers and is kept by the update service.
    public static readonly byte[] PublicKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwdxXpRJ9QAO6VeN7e2+gE8vDVaj5vLm9L5qQ/zZYWc4pwBp/M3s19+Z4kWkdNTQsJww4IAhdBAk78aULfxZiNA==");

    /// Whether the length, the SHA-256 and the signature all match; publicKey null means the
    /// built-in key.
    public static bool Verify(byte[] installer, UpdateInstaller expected, byte[]? publicKey)
    {
        if (installer.Length != expected.Length
            || !String.Equals(Convert.ToHexString(SHA256.HashData(installer)), expected.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey ?? PublicKey, out _);
            return key.VerifyData(installer, expected.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // A key that cannot be read verifies nothing.
            return false;
        }
    }
}
