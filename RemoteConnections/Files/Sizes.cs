using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteConnections.Files;

/// <summary>File sizes written the way File Explorer writes them.</summary>
internal static class Sizes
{
    const int RoundToNearestDisplayedDigit = 1;

    [DllImport("shlwapi.dll", EntryPoint = "StrFormatByteSizeEx", CharSet = CharSet.Unicode)]
    static extern int StrFormatByteSizeEx(ulong size, int flags, StringBuilder buffer, uint length);

    /// <summary>When it can't be formatted, the byte count with digit grouping.</summary>
    public static string Format(long bytes)
    {
        var buffer = new StringBuilder(32);
        // A negative size is clamped to zero before the cast to ulong. Without the clamp, -1 would
        // become 18,446,744,073,709,551,615. A nonzero result is a failure, and "N0" then gives
        // text such as 1,234,567.
        if (StrFormatByteSizeEx((ulong)Math.Max(0L, bytes), RoundToNearestDisplayedDigit, buffer,
                (uint)buffer.Capacity) != 0)
            return bytes.ToString("N0", CultureInfo.CurrentCulture);
        return buffer.ToString();
    }
}
