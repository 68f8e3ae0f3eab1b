using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteConnections.Files;

/// <summary>ファイルの大きさを、エクスプローラーと同じ表し方にする</summary>
internal static class Sizes
{
    const int RoundToNearestDisplayedDigit = 1;

    [DllImport("shlwapi.dll", EntryPoint = "StrFormatByteSizeEx", CharSet = CharSet.Unicode)]
    static extern int StrFormatByteSizeEx(ulong size, int flags, StringBuilder buffer, uint length);

    /// <summary>整えられなければ、桁区切りのバイト数のまま返す</summary>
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
