using System.Security.Cryptography;

namespace RemoteConnections.Vnc;

/// <summary>The password of VNCs own kind: the challenge of the server answered with DES.</summary>
public static class VncCrypto
{
    /// <summary>The response to a challenge of 16 bytes.</summary>
    public static byte[] VncResponse(ReadOnlySpan<byte> challenge, string password)
    {
        if (challenge.Length != 16) throw new ArgumentException(
            "A VNC challenge has 16 bytes.", nameof(challenge));
        var key = new byte[8];
        var bytes = System.Text.Encoding.UTF8.GetBytes(password);
        // Only the first 8 bytes are used, each with its bits reversed. A shorter password leaves
        // the remaining key bytes zero.
        for (int i = 0; i < Math.Min(8, bytes.Length); i++) key[i] = Reverse(bytes[i]);
        // The two 8-byte halves are encrypted independently with the same key.
        return Des.EncryptEcb(key, challenge);
    }

    private static byte Reverse(byte b)
    {
        int result = 0;
        for (int i = 0; i < 8; i++)
            if ((b & (1 << i)) != 0) result |= 1 << (7 - i);
        return (byte)result;
    }

    /// <summary>The response of an Apple servers password, or nothing when its key is not usable.</summary>
    public static byte[]? AppleResponse(ushort generator, byte[] prime,
        byte[] serverKey, string user, string password)
    {
        // The private exponent is at most 64 random bytes.
        var secret = RandomNumberGenerator.GetBytes(Math.Min(prime.Length, 64));
        // Random bytes fill the 128-byte block behind the user name and the password.
        var filler = RandomNumberGenerator.GetBytes(128);
        return AppleResponse(generator, prime, serverKey, user, password, secret, filler);
    }

    internal static byte[]? AppleResponse(ushort generator, byte[] prime,
        byte[] serverKey, string user, string password, byte[] secret, byte[] filler)
    {
        int length = prime.Length;
        // Anything that does not fit the fixed layout gets no response.
        if (length < 16 || serverKey.Length != length || filler.Length != 128) return null;
        // The server chooses these parameters.
        var modulus = new System.Numerics.BigInteger(prime, isUnsigned: true, isBigEndian: true);
        // A modulus of 2 or less gives no usable group.
        if (modulus <= 2) return null;

        var mine = new System.Numerics.BigInteger(secret, isUnsigned: true, isBigEndian: true);
        var publicKey = System.Numerics.BigInteger.ModPow(
            generator, mine, modulus);
        var shared = System.Numerics.BigInteger.ModPow(
            new System.Numerics.BigInteger(serverKey, isUnsigned: true, isBigEndian: true),
            mine, modulus);
        // The shared value is padded to the prime's length before hashing. MD5's 16 bytes form an
        // AES-128 key.
        var key = MD5.HashData(Fixed(shared, length));

        // A copy, so the caller's filler stays as it was.
        var block = (byte[])filler.Clone();
        Put(block, user, 0);
        // The user name takes bytes 0 to 63 and the password bytes 64 to 127.
        Put(block, password, 64);
        byte[] ciphered; using (var aes = Aes.Create())
        {
            aes.Key = key;
            // 128 bytes are a multiple of the 16-byte block, so no padding is needed.
            ciphered = aes.EncryptEcb(block, PaddingMode.None);
        }
        var publicKeyBytes = Fixed(publicKey, length);
        // The response is 128 bytes of ciphertext followed by the public key, in the prime's
        // length.
        var response = new byte[ciphered.Length + publicKeyBytes.Length];
        ciphered.CopyTo(response, 0);
        publicKeyBytes.CopyTo(response, ciphered.Length);
        return response;
    }

    // At most 63 bytes of the text, ended by a NUL.
    private static void Put(byte[] block, string text, int offset)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        int count = Math.Min(bytes.Length, 63);
        Array.Copy(bytes, 0, block, offset, count);
        // At most 63 bytes, so the NUL always falls within the 64-byte field.
        block[offset + count] = 0;
    }

    // The value as exactly length bytes, big-endian, with leading zeroes.
    internal static byte[] Fixed(System.Numerics.BigInteger value, int length)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // A longer value keeps only its last length bytes.
        if (bytes.Length >= length) return bytes[^length..];
        var full = new byte[length];
        bytes.CopyTo(full, length - bytes.Length);
        return full;
    }
}
