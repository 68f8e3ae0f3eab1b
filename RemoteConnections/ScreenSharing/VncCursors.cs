/*
 * Turns a remote cursor shape (BGRA pixels with a hotspot) into a WPF Cursor backed by a native
 * cursor handle, or returns null when the shape is unusable or any native call fails. Make checks
 * the size, copies the pixels into a top-down 32-bit DIB section with colour cleared under fully
 * transparent pixels, and builds an all-zero monochrome mask. It then joins the two bitmaps with
 * CreateIconIndirect. Both bitmaps are deleted on every path, and the resulting handle is owned by
 * CursorHandle, which destroys it on release.
 */
namespace RemoteConnections.ScreenSharing;

#pragma warning disable CA1031 // Native calls degrade to the default cursor; nothing to report
#pragma warning disable SYSLIB1054 // P/Invoke marshalling, in step with the rest of the shell

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32.SafeHandles;
using RemoteConnections.Vnc;

/// <summary>The remote cursor as a system cursor handle, so the local one can follow it instantly.</summary>
internal static class VncCursors
{
    /// <summary>
    /// Mirrors the Win32 header field for field; the sequential layout and field order must stay as
    /// they are for CreateDIBSection to read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        /// <summary>
        /// Marshals as a 4-byte Win32 BOOL rather than a 1-byte value, keeping the later fields at
        /// their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("user32.dll")]
    private static extern nint CreateIconIndirect(ref ICONINFO info);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER header, uint usage,
                                                out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[] bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>Null when the shape cannot be used; the viewer then paints it for itself.</summary>
    public static Cursor Make(VncCursor shape)
    {
        var width = shape.Width;
        var height = shape.Height;
        // Needs four bytes per pixel, e.g. 32x32 needs at least 4096; any extra bytes are ignored
        // because only width*height*4 are copied.
        if (width <= 0 || height <= 0 || shape.Bgra.Length < width * height * 4)
        {
            return null;
        }

        // The negative height makes the DIB top-down, so the first source row is the top row; the
        // unset compression stays 0, meaning uncompressed, and 32 bits keeps a per-pixel alpha.
        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32
        };

        // GDI allocates the pixel memory and returns its address in bits; that memory lives only
        // until the bitmap is deleted in the finally below.
        nint color = CreateDIBSection(0, ref header, 0, out nint bits, 0, 0);
        if (color == 0)
        {
            return null;
        }

        nint mask = 0;
        try
        {
            // Colour bytes behind fully transparent pixels would still show through, so clear
            // them first; the source buffer stays intact for future shapes.
            var pixels = (byte[])shape.Bgra.Clone();
            for (var index = 0; index < pixels.Length; index += 4)
            {
                if (pixels[index + 3] == 0)
                {
                    pixels[index] = pixels[index + 1] = pixels[index + 2] = 0;
                }
            }

            Marshal.Copy(pixels, 0, bits, width * height * 4);

            // An all-opaque AND plane: the alpha in the colour bitmap decides the transparent
            // pixels.
            mask = CreateBitmap(width, height, 1, 1, new byte[(width + 15) / 16 * 2 * height]);
            // The mask buffer pads each row to 16-bit words, e.g. width 20 gives (20+15)/16*2 = 4
            // bytes a row, all zero.
            if (mask == 0)
            {
                return null;
            }

            // Setting fIcon to false makes a cursor with a hotspot; clamping keeps the hotspot
            // inside the bitmap, e.g. HotX 40 on width 32 becomes 31.
            var info = new ICONINFO
            {
                fIcon = false,
                xHotspot = Math.Clamp(shape.HotX, 0, width - 1),
                yHotspot = Math.Clamp(shape.HotY, 0, height - 1),
                hbmMask = mask,
                hbmColor = color
            };

            var icon = CreateIconIndirect(ref info);
            // The icon keeps its own copies of both bitmaps, so deleting them afterwards is
            // correct; the handle passes to CursorHandle.
            return icon == 0 ? null : System.Windows.Interop.CursorInteropHelper.Create(new CursorHandle(icon));
        }
        finally
        {
            DeleteObject(color);
            if (mask != 0)
            {
                DeleteObject(mask);
            }
        }
    }

    /// <summary>
    /// Owns the handle (ownsHandle true), so DestroyIcon runs once when it is released; 0 and -1
    /// count as invalid.
    /// </summary>
    private sealed class CursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public CursorHandle(nint handle) : base(true) => SetHandle(handle);

        protected override bool ReleaseHandle() => DestroyIcon(handle);
    }
}
