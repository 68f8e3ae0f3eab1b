/*
 * Runs a VNC client against live servers on two X displays and checks what it receives: frame
 * pixels in each encoding, copied regions, sign-in results, pointer and keys, clipboard, cursor
 * shape and resizing. Tests drive the displays by starting X tools through Tool and X. They
 * compare decoded frames either against the tiled two-colour picture that Paint draws from Ink, or
 * against an xwd dump of :92. Session wraps one VncClient, turns its Connected and Ended events
 * into tasks, and copies each frame change it takes. Until polls every 100 ms, so every wait in
 * the class is bounded by Patience.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using RemoteConnections.Vnc;

namespace RemoteConnections.Tests.Vnc;

/// <summary>
/// Against the peers of .ci/peers/vnc.sh: x11vnc on the Xvfb display :91 (5901 open, 5902 with a
/// password, 5903 with the pointer shape and resizable), Xvnc as the display :92 (5904) and the Apple
/// sign-in stand-in (5910).
/// One class, so nothing else paints the display at the same time.
/// </summary>
public sealed class VncServerTests
{
    /// <summary>
    /// One bound for Until, WaitConnected, End and the event waits, so no test can hang for longer
    /// than this.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    [Theory]
    [InlineData(VncProtocol.EncodingRaw)]
    [InlineData(VncProtocol.EncodingHextile)]
    [InlineData(VncProtocol.EncodingZlib)]
    [InlineData(VncProtocol.EncodingZrle)]
    public void FramesArriveWithTheRightPixelsInEachEncoding(int encoding)
    {
        // The display is painted before the session starts, so the first full frame can already
        // match the picture.
        Paint(0xFF8000, 0x0040C0);
        using var session = new Session(5901, "", "", encoding);
        session.WaitForPicture(0xFF8000, 0x0040C0);
        // A later change comes through the same decoder, the zlib stream kept from the first.
        // (CopyRect has its own test: x11vnc sends it only for window moves, which crash it here.)
        Paint(0x20E040, 0x600060);
        session.WaitForPicture(0x20E040, 0x600060);
        // Only the encoding under test may appear among the rectangle counts, so a server that
        // falls back to another encoding fails even when the pixels are right.
        Assert.Equal([encoding], session.Client.RectangleCounts.Keys);
    }

    [Fact]
    public void MovedWindowsArriveAsCopies()
    {
        // Xvnc sends what its X server copies as CopyRect; the first frame needs Raw.
        using var window = Process.Start(Tool92("xmessage", "-title", "copied", "-geometry", "+40+30", "moved by a copy"))!;
        try
        {
            string id = "";
            // xdotool is polled until it prints an id, because the window exists only some time
            // after xmessage starts; the assignment inside the lambda keeps the last output.
            Until(() => (id = X(Tool92("xdotool", "search", "--onlyvisible", "--name", "copied")).Trim()) != "");
            using var session = new Session(5904, "", "", VncProtocol.EncodingCopyRect, VncProtocol.EncodingRaw);
            // The first frame is matched before the move, so the copy comes in a later update of
            // its own.
            session.WaitForScreen92();
            X(Tool92("xdotool", "windowmove", id, "200", "150"));
            session.WaitForScreen92();
            Assert.Contains(VncProtocol.EncodingCopyRect, session.Client.RectangleCounts.Keys);
        }
        finally { window.Kill(); }
    }

    [Fact]
    public void VncAuthSignsIn()
    {
        using var session = new Session(5902, "", "secret8");
        session.WaitConnected();
        Assert.Equal(2, session.Client.SecurityType);
        Assert.False(session.Client.IsAppleServer);
    }

    [Fact]
    public void AppleSignInRuns()
    {
        using var session = new Session(5910, "apple", "orchard");
        session.WaitConnected();
        Assert.True(session.Client.IsAppleServer);
        Assert.Equal((30, "apple stand-in"), (session.Client.SecurityType, session.Client.DesktopName));
    }

    [Theory]
    [InlineData(5902, "", "wrong", VncEndReason.SignIn)]
    [InlineData(5910, "apple", "wrong", VncEndReason.SignIn)]
    [InlineData(5910, "", "orchard", VncEndReason.UserRequired)]
    [InlineData(5909, "", "", VncEndReason.Unreachable)]
    public void RefusedSignInsEndWithTheirReason(int port, string user, string password, VncEndReason reason)
    {
        using var session = new Session(port, user, password);
        // No WaitConnected here: each of these sessions is expected to end, and End waits for
        // that.
        var end = session.End();
        Assert.Equal(reason, end.Reason);
        if (reason == VncEndReason.SignIn) Assert.False(string.IsNullOrEmpty(end.Detail));
    }

    [Fact]
    public void PointerAndKeysReachTheServer()
    {
        using var session = new Session(5901);
        session.WaitConnected();
        session.Client.Pointer(123, 45, 0);
        // The trailing space in the prefix keeps a position such as x:123 y:450 from passing.
        Until(() => X("xdotool", "getmouselocation").StartsWith("x:123 y:45 ", StringComparison.Ordinal));

        // xev is started before the key is sent, and its output is collected asynchronously until
        // the process is killed.
        using var xev = Process.Start(Tool("xev", "-root", "-event", "keyboard"))!;
        var seen = xev.StandardOutput.ReadToEndAsync();
        try
        {
            // The sleeps give xev time to start listening and then to print the event before it is
            // killed.
            Thread.Sleep(1000);
            session.Client.Key('q', true);
            session.Client.Key('q', false);
            Thread.Sleep(1000);
        }
        finally { xev.Kill(); }
        Assert.Contains("(keysym 0x71, q)", seen.Result);
    }

    [Fact]
    public void ClipboardTextGoesBothWays()
    {
        // x11vnc keeps the text in the root window's cut buffer; its selections answer nothing
        // on Xvfb.
        using var session = new Session(5901);
        var received = new TaskCompletionSource<string>();
        // Other clipboard text is ignored, and TrySetResult lets the handler fire again without
        // throwing.
        session.Client.ClipboardReceived += text => { if (text.StartsWith("from the server ", StringComparison.Ordinal)) received.TrySetResult(text); };
        session.WaitConnected();
        session.Client.SendClipboard("from the client");
        Until(() => X("xprop", "-root", "CUT_BUFFER0").Contains("\"from the client\""));

        // Set anew until it comes: x11vnc passes over a change on the heels of its own, and a repeat.
        Until(() =>
        {
            // TickCount64 makes each value new, so every attempt is a real change to the cut
            // buffer.
            X("xprop", "-root", "-f", "CUT_BUFFER0", "8s", "-set", "CUT_BUFFER0", $"from the server {Environment.TickCount64}");
            return received.Task.Wait(1000);
        });
    }

    [Fact]
    public void CursorShapeAndResizeArrive()
    {
        var cursor = new TaskCompletionSource<VncCursor>();
        var resized = new TaskCompletionSource<(int, int)>();
        using var session = new Session(5903);
        session.Client.CursorChanged += shape => { if (shape is not null) cursor.TrySetResult(shape); };
        session.Client.Resized += (w, h) => resized.TrySetResult((w, h));
        session.WaitConnected();
        session.Client.Pointer(200, 100, 0);
        Assert.True(cursor.Task.Wait(Patience));
        var shape = cursor.Task.Result;
        // Bgra holds four bytes per pixel, so a 32 x 32 cursor has 4096.
        Assert.Equal(shape.Width * shape.Height * 4, shape.Bgra.Length);
        // The bytes at index 3, 7, 11 and so on are alpha; one opaque pixel shows that the shape
        // is not blank.
        Assert.Contains(shape.Bgra.Where((_, i) => i % 4 == 3), alpha => alpha == 0xFF);

        try
        {
            // The finally block restores scale:1, so later tests see the display at full size.
            Remote(5903, "scale:1/2");
            Assert.True(resized.Task.Wait(Patience));
            Assert.Equal((320, 240), resized.Task.Result);
            // Size goes through Take, so this also waits until a frame of the new size has been
            // taken.
            Until(() => session.Size == (320, 240));
        }
        finally { Remote(5903, "scale:1"); }
    }

    // The picture painted on the root window: a 16 x 12 bitmap, tiled, in two colours.
    private static bool Ink(int x, int y) => (x % 16 * 3 + y % 12 * 5) % 7 < 3;

    private static void Paint(int ink, int paper)
    {
        var path = Path.Combine(Path.GetTempPath(), "vnc-test-picture.xbm");
        // Each of the 12 rows becomes two bytes, for x 0-7 and 8-15, with bit i set when Ink(left
        // + i, y). Row 0 gives ink at x 0, 3, 5 and 7, so its first byte is 1 + 8 + 32 + 128 =
        // 0xa9.
        var bytes = Enumerable.Range(0, 12).SelectMany(y => new[] { 0, 8 }.Select(left =>
            "0x" + Enumerable.Range(0, 8).Sum(i => Ink(left + i, y) ? 1 << i : 0).ToString("x2")));
        // The doubled braces write literal braces for the C array in the interpolated string.
        File.WriteAllText(path, $"#define p_width 16\n#define p_height 12\nstatic unsigned char p_bits[] = {{\n{string.Join(",", bytes)}}};\n");
        // Colours are written as six hex digits, so 0x0040C0 becomes #0040c0.
        X("xsetroot", "-bitmap", path, "-fg", $"#{ink:x6}", "-bg", $"#{paper:x6}");
    }

    private static void Remote(int port, string command)
    {
        var start = Tool("x11vnc", "-R", command);
        // The variable's value is built from the port, so port 5903 gives X11VNC_REMOTE_5903.
        start.Environment["X11VNC_REMOTE"] = $"X11VNC_REMOTE_{port}";
        using var process = Process.Start(start)!;
        // Waiting for the exit means the command has been sent before the test goes on.
        process.WaitForExit();
    }

    private static ProcessStartInfo Tool(string name, params string[] arguments) => Tool(":91", name, arguments);

    private static ProcessStartInfo Tool92(string name, params string[] arguments) => Tool(":92", name, arguments);

    private static ProcessStartInfo Tool(string display, string name, string[] arguments)
    {
        var start = new ProcessStartInfo(name, arguments)
        { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        // DISPLAY chooses which X server the tool talks to.
        start.Environment["DISPLAY"] = display;
        return start;
    }

    private static string X(string name, params string[] arguments) => X(Tool(name, arguments));

    private static string X(ProcessStartInfo start)
    {
        using var process = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the tool while
        // the test waits for it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>The pixels of the display :92 as xwd dumps them, four bytes each in blue, green, red order.</summary>
    private static byte[] Screen92()
    {
        using var process = Process.Start(Tool92("xwd", "-root", "-silent"))!;
        using var dump = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(dump);
        process.WaitForExit();
        // The pixels follow the header, whose size leads it, and 12 bytes per colour-map entry.
        var bytes = dump.ToArray();
        // For example, a 100-byte header and 2 colour-map entries put the pixels at offset 124.
        // The header size is read at offset 0 and the entry count at offset 76, both big-endian.
        return bytes[(BinaryPrimitives.ReadInt32BigEndian(bytes) + BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(76)) * 12)..];
    }

    private static void Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // The deadline is checked after each failed attempt, so a condition that never holds
            // fails about 20 seconds in.
            Assert.True(watch.Elapsed < Patience, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>A client and what it has shown so far.</summary>
    private sealed class Session : IDisposable
    {
        private readonly TaskCompletionSource _connected = new();
        private readonly TaskCompletionSource<VncEnd> _ended = new();
        /// <summary>
        /// Stays empty until the first frame is taken; WaitForPicture treats an empty array as not
        /// yet matching.
        /// </summary>
        private byte[] _pixels = [];
        private (int Width, int Height) _size;

        public Session(int port, string user = "", string password = "", params int[] encodings)
        {
            Client = new VncClient(new FrameBuffer())
            { Encodings = encodings.Length > 0 ? encodings : VncClient.DefaultEncodings };
            Client.Connected += (_, _, _) => _connected.TrySetResult();
            Client.Ended += end => _ended.TrySetResult(end);
            Client.Start("127.0.0.1", port, user, password);
        }

        public VncClient Client { get; }

        public (int Width, int Height) Size { get { Take(); return _size; } }

        public void WaitConnected()
        {
            // WaitAny gives 0 for connected, 1 for ended and -1 on timeout; an early end puts its
            // own text in the failure message.
            int first = Task.WaitAny([_connected.Task, _ended.Task], Patience);
            Assert.True(first == 0, first == 1 ? _ended.Task.Result.ToString() : "timed out");
        }

        public VncEnd End()
        {
            Assert.True(_ended.Task.Wait(Patience));
            return _ended.Task.Result;
        }

        /// <summary>Waits until every pixel of the frame is the picture's, in blue, green, red order.</summary>
        public void WaitForPicture(int ink, int paper) => Until(() =>
        {
            Take();
            if (_pixels.Length == 0) return false;
            for (int i = 0; i < _pixels.Length; i += 4)
            {
                // Pixel coordinates come from the byte index: at width 640, i = 2564 is pixel 641,
                // so x is 1 and y is 1.
                int x = i / 4 % _size.Width, y = i / 4 / _size.Width;
                // The bytes are in blue, green, red order, so they are put back together as
                // 0xRRGGBB to compare with ink and paper.
                int rgb = _pixels[i + 2] << 16 | _pixels[i + 1] << 8 | _pixels[i];
                if (rgb != (Ink(x, y) ? ink : paper)) return false;
            }
            return true;
        });

        /// <summary>Waits until the frame is the display :92's screen, padding bytes aside.</summary>
        public void WaitForScreen92() => Until(() =>
        {
            Take();
            var screen = Screen92();
            // A frame of a different size cannot match, so the bytes are not compared at all.
            if (_pixels.Length != screen.Length) return false;
            for (int i = 0; i < screen.Length; i++)
                if (i % 4 != 3 && _pixels[i] != screen[i]) return false;
            return true;
        });

        private void Take() => Client.Frames.TakeChange((pixels, change) =>
        {
            // A clone is kept, so _pixels stays as it was taken, whatever later happens to the
            // array passed in.
            _pixels = (byte[])pixels.Clone();
            _size = (change.Width, change.Height);
        });

        public void Dispose() => Client.Dispose();
    }
}
