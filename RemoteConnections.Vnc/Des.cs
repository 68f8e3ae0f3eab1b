using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace RemoteConnections.Vnc;

/// <summary>
/// Plain DES, block by block. BouncyCastle's engine takes any key, the all-zero key of an empty
/// password too, which .NET's DES refuses as weak.
/// </summary>
public static class Des
{
    /// <summary>Each 8-byte block of <paramref name="data"/> encrypted on its own with the 8-byte key.</summary>
    public static byte[] EncryptEcb(byte[] key8, ReadOnlySpan<byte> data)
    {
        var engine = new DesEngine();
        engine.Init(true, new KeyParameter(key8));
        var result = new byte[data.Length];
        for (int i = 0; i < data.Length; i += 8)
            engine.ProcessBlock(data.Slice(i, 8), result.AsSpan(i, 8));
        return result;
    }
}
