/*
 * Turns the hex value of a password-storing .rdp option into clear text and back, using Windows
 * DPAPI through crypt32. Decrypt parses the hex and lets Unprotect copy the decrypted bytes out of
 * native memory, then reads them as UTF-16. Protect goes the other way and returns upper-case hex.
 * Blob copies managed bytes into HGlobal memory and Free zeroes that memory before releasing it,
 * while buffers DPAPI allocates are released with LocalFree. Clear-text buffers are zeroed in
 * finally blocks before they are dropped.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteConnections.Core.Import;

/// <summary>
/// Passwords saved in a password-storing .rdp file.
/// </summary>
public static class RdpPassword
{
    /// <summary>The option name in an .rdp file.</summary>
    public const string Key = "password 51";

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn, nint description, nint entropy, nint reserved,
        nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn, string description, nint entropy, nint reserved,
        nint prompt, int flags, ref DataBlob dataOut);

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("kernel32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Passed as the flags so DPAPI fails rather than showing any prompt.
    /// </summary>
    private const int UiForbidden = 0x1;

    /// <summary>Decrypts <c>password 51:b:</c> hex. Null if nothing can be recovered.</summary>
    public static string? Decrypt(string hex)
    {
        // DPAPI exists only on Windows, so elsewhere nothing can be recovered.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        byte[] blob;
        // Surrounding whitespace is ignored; odd-length hex or non-hex characters make
        // FromHexString throw, which becomes null here.
        try { blob = Convert.FromHexString(hex.Trim()); } catch (FormatException) { return null; }
        if (blob.Length == 0)
        {
            return null;
        }
        var clear = Unprotect(blob);
        if (clear is null)
        {
            return null;
        }
        try
        {
            // The clear text is UTF-16 at two bytes a character, so an odd length cannot be a
            // password.
            if (clear.Length % 2 != 0)
            {
                return null;
            }
            // Trailing NULs are dropped, e.g. bytes 61 00 00 00 read as "a\0" and trim to "a"; a
            // result that is empty after trimming counts as nothing recovered.
            var text = Encoding.Unicode.GetString(clear).TrimEnd('\0');
            return text.Length == 0 ? null : text;
        }
        finally
        {
            // Zeroes the decrypted bytes whichever way this block exits.
            Array.Clear(clear);
        }
    }

    /// <summary>Encrypts a password as the hex blob <see cref="Decrypt"/> reads back.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static string Protect(string password, byte[]? entropy = null)
    {
        var clear = Encoding.Unicode.GetBytes(password);
        var input = new DataBlob();
        var extra = new DataBlob();
        var output = new DataBlob();
        try
        {
            input = Blob(clear);
            if (entropy is not null)
            {
                extra = Blob(entropy);
            }
            // the entropy is passed as a pointer to its blob, or none
            nint reference = 0;
            if (entropy is not null)
            {
                // The entropy blob struct is copied into unmanaged memory so DPAPI gets a pointer
                // to it; that copy is freed right after the call, while the bytes it points at are
                // freed with extra in the outer finally.
                reference = Marshal.AllocHGlobal(Marshal.SizeOf<DataBlob>());
                Marshal.StructureToPtr(extra, reference, false);
            }
            try
            {
                // Passes no description; failure throws with the Win32 error code, unlike
                // Unprotect, which returns null.
                if (!CryptProtectData(ref input, null!, reference, 0, 0, UiForbidden, ref output))
                {
                    throw new InvalidOperationException($"CryptProtectData failed ({Marshal.GetLastWin32Error()}).");
                }
            }
            finally
            {
                if (reference != 0)
                {
                    Marshal.FreeHGlobal(reference);
                }
            }
            // DPAPI allocates output.Data, so its bytes are copied out here before the finally
            // releases them with LocalFree.
            var bytes = new byte[output.Size];
            Marshal.Copy(output.Data, bytes, 0, output.Size);
            return Convert.ToHexString(bytes);
        }
        finally
        {
            Free(input);
            Free(extra);
            if (output.Data != 0)
            {
                LocalFree(output.Data);
            }
            Array.Clear(clear);
        }
    }

    /// <summary>
    /// Returns null whenever CryptUnprotectData reports failure, instead of throwing.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[]? Unprotect(byte[] blob)
    {
        var input = Blob(blob);
        var output = new DataBlob();
        try
        {
            if (!CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, ref output))
            {
                return null;
            }
            var bytes = new byte[output.Size];
            Marshal.Copy(output.Data, bytes, 0, output.Size);
            return bytes;
        }
        finally
        {
            Free(input);
            if (output.Data != 0)
            {
                var size = output.Size;
                // The buffer DPAPI returned holds the clear text, so it is overwritten with zeros
                // before LocalFree.
                Marshal.Copy(new byte[size], 0, output.Data, size);
                LocalFree(output.Data);
            }
        }
    }

    private static DataBlob Blob(byte[] bytes)
    {
        // At least one byte is allocated so an empty array still gets a real pointer; Size stays 0
        // in that case.
        var blob = new DataBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
        Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
        return blob;
    }

    private static void Free(DataBlob blob)
    {
        if (blob.Data == 0)
        {
            return;
        }
        // Zeroes exactly the Size bytes Blob copied in, then frees the memory.
        Marshal.Copy(new byte[blob.Size], 0, blob.Data, blob.Size);
        Marshal.FreeHGlobal(blob.Data);
    }
}
