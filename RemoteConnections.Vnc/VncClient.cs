/*
 * Runs one RFB session on a background thread: Start launches Run, which connects, does the
 * handshake, then loops in Receive, decoding each server message into the private _screen pixel
 * array and passing the changed area to Frames. Outgoing messages are never written to the socket
 * directly. SendNow and SendInput queue copies on a channel that a single WriteAsync task drains,
 * and _pending counts the queued bytes not yet sent. _sync guards the lifecycle flags and the
 * socket, so Stop and Abort can close the socket from other threads. Closing it makes the blocking
 * receive in FillInput fail, which unwinds Run into its single Ended report. Decoders that write
 * colours themselves store each pixel as blue, green, red, then alpha 0xFF.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Runtime.InteropServices;

namespace RemoteConnections.Vnc;

/// <summary>
/// One connection to an RFB server. The server's screen is decoded in several
/// encodings; the pointer, the keyboard and the clipboard are sent to it.
/// </summary>
public sealed partial class VncClient : IDisposable
{
    /// <summary>The encodings handed to the server, the best first. Used when
    /// <see cref="Encodings"/> is left out.</summary>
    public static IReadOnlyList<int> DefaultEncodings { get; } =
    [
        VncProtocol.EncodingZrle, VncProtocol.EncodingZlib, VncProtocol.EncodingHextile,
        VncProtocol.EncodingCopyRect, VncProtocol.EncodingRaw,
        VncProtocol.EncodingCursor, VncProtocol.EncodingDesktopSize
    ];

    /// <summary>The most pixels a screen may be: 48 mebipixels, what the largest
    /// display makes anyway. It bounds the memory a lying server can ask for.</summary>
    public const int MaxScreenPixels = 48 * 1024 * 1024;

    /// <summary>
    /// Shared by the session thread, the writer task and callers of Stop and the input methods; it
    /// guards _started, _stopped, _ready, _socket, _connecting and _abortReason.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Only WriteAsync reads, hence SingleReader. Each item is a separately owned array holding one
    /// whole message, and items go out in queue order.
    /// </summary>
    private readonly Channel<byte[]> _outgoing =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    // Work out here, so it does not get the thread's 1 MiB stack with it.
    private readonly byte[] _input = new byte[65536];
    /// <summary>
    /// The whole screen at 4 bytes per pixel, each row _width * 4 bytes long; it is replaced when a
    /// desktop-size rectangle arrives.
    /// </summary>
    private byte[] _screen = [];
    /// <summary>
    /// Holds one rectangle's compressed payload; ReadCompressed reuses it and grows it.
    /// </summary>
    private byte[] _compressed = new byte[65536];

    /// <summary>
    /// Bytes queued but not yet fully sent: added before queuing, subtracted by WriteAsync once a
    /// message is out, always through Interlocked because several threads touch it.
    /// </summary>
    private long _pending;
    /// <summary>
    /// Set by Abort, which keeps only the first reason; Run reports it as the cause of a lost
    /// connection.
    /// </summary>
    private string? _abortReason;
    private Socket? _socket;
    private CancellationTokenSource? _connecting;
    /// <summary>
    /// _ready gates SendInput; Stop, Abort and the end of Run clear it so later input is dropped.
    /// </summary>
    private bool _started, _stopped, _ready;
    /// <summary>
    /// The unread bytes of _input lie from _inputStart up to, not including, _inputEnd.
    /// </summary>
    private int _inputStart, _inputEnd;
    /// <summary>
    /// The current screen size; RequestUpdate always asks for the whole area 0, 0, _width, _height.
    /// </summary>
    private int _width, _height;

    /// <summary>The encodings asked for.</summary>
    public IReadOnlyList<int> Encodings { get; init; } = DefaultEncodings;

    /// <summary>Time to be connected within.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Time a sent thing may take to go out; past it, gone.</summary>
    public TimeSpan SendTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Most input that may wait to be sent,
    /// so a server not reading does not keep what is typed.</summary>
    public long MaxPendingBytes { get; init; } = 8 * 1024 * 1024;

    /// <summary>The version the server announced.</summary>
    public string ServerVersion { get; private set; } = "";

    /// <summary>The desktop name the server announced.</summary>
    public string DesktopName { get; private set; } = "";

    /// <summary>True when the server is an Apple one.</summary>
    public bool IsAppleServer { get; private set; }

    /// <summary>The security type the server offered, zero before it has decided.</summary>
    public int SecurityType { get; private set; }

    /// <summary>
    /// Locked on itself rather than _sync, since only the session thread writes it and
    /// RectangleCounts reads it.
    /// </summary>
    private readonly Dictionary<int, int> _counts = [];

    /// <summary>Rectangles received so far, by encoding.</summary>
    public IReadOnlyDictionary<int, int> RectangleCounts
    {
        // A copy is returned so a caller can enumerate it while the session thread keeps counting.
        get { lock (_counts) return new Dictionary<int, int>(_counts); }
    }

    /// <summary>The image the screen is drawn to.</summary>
    public FrameBuffer Frames { get; }

    public VncClient(FrameBuffer frames) => Frames = frames;

    public event Action<int, int, string>? Connected;
    public event Action<int, int>? Resized;
    public event Action? Updated;

    /// <summary>The pointer shape, or none when the screen has none.</summary>
    public event Action<VncCursor?>? CursorChanged;

    /// <summary>Text the server's clipboard holds, on the network reader's thread.</summary>
    public event Action<string>? ClipboardReceived;
    public event Action? Bell;

    /// <summary>The connection has ended; it is not brought back.</summary>
    public event Action<VncEnd>? Ended;

    /// <summary>Connects; the handshake and the screen are left to the thread itself.</summary>
    public void Start(string host, int port, string user, string password)
    {
        // The check and set happen under the lock, so of two racing Start calls only one gets
        // past.
        lock (_sync)
        {
            if (_started) throw new InvalidOperationException("A VNC client connects once.");
            _started = true;
        }
        // 1 << 20 is a 1 MiB stack; as a background thread it does not keep the process alive.
        new Thread(() => Run(host, port, user, password), 1 << 20)
        {
            Name = "VNC session",
            IsBackground = true
        }.Start();
    }

    /// <summary>Closes, from any place; ending again does nothing.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            // Repeated or concurrent calls return here, so the cancel and close happen once.
            if (_stopped) return;
            _stopped = true;
            _ready = false;
            // Cancelling the connect token aborts a ConnectAsync in progress; the exception is
            // swallowed so Stop itself does not throw.
            try { _connecting?.Cancel(); }
            catch (ObjectDisposedException) { }
            var socket = _socket;
            if (socket is not null)
            {
                // Shutdown before Dispose wakes a Receive blocked in FillInput, so the session thread
                // ends.
                try { socket.Shutdown(SocketShutdown.Both); }
                catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }
                socket.Dispose();
            }
        }

    }
    /// <summary>Stops the connection and its sender.</summary>
    public void Dispose() => Stop();

    // The thread: until the connection ends, always saying it did.
    private void Run(string host, int port, string user, string password)
    {
        VncEnd end;
        try
        {
            Connect(host, port);
            Handshake(user, password);
            Receive();
            end = new VncEnd(VncEndReason.Lost);
        }
        catch (VncFailure failure) { end = new VncEnd(failure.Reason, failure.Detail); }
        catch (Exception exception) when (exception is SocketException or IOException or ObjectDisposedException)
        { end = new VncEnd(VncEndReason.Lost, exception.Message); }
        catch (Exception exception)
        { end = new VncEnd(VncEndReason.Lost, exception.GetType().Name + ": " + exception.Message); }

        // The final reason is chosen in order: a Stop wins, then an Abort reason, then the
        // exception caught above. For example, Stop closing the socket makes the receive throw and
        // yields Lost, but _stopped turns that into Stopped.
        lock (_sync)
        {
            if (_stopped) end = new VncEnd(VncEndReason.Stopped);
            else if (_abortReason is { } why) end = new VncEnd(VncEndReason.Lost, why);
            // Cleared so input arriving from now on is dropped by SendInput instead of queued.
            _ready = false;
            _socket?.Dispose();
            _socket = null;
        }
        // Completing the writer ends ReadAllAsync in WriteAsync once the queue is drained; later
        // TryWrite calls return false and their bytes are dropped.
        _outgoing.Writer.TryComplete();
        // The inflaters are only used on this thread, so they are disposed here after decoding has
        // stopped.
        _zrle.Dispose(); _zlib.Dispose();
        // Raised outside the lock, on the session thread, after all cleanup.
        Ended?.Invoke(end);
    }

    private void Connect(string host, int port)
    {
        // An empty host fails before any socket is created.
        if (host.Length == 0) throw new VncFailure(VncEndReason.Unreachable, "no server");
        // NoDelay sends small input messages such as pointer moves at once rather than holding
        // them back to merge.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // One limit for the connecting, kept where Stop can cancel it.
        var timeout = new CancellationTokenSource(ConnectTimeout);
        // The socket and the timeout source are published under the lock so a concurrent Stop can
        // cancel or close them. If Stop came first they are disposed here and the session ends as
        // Stopped.
        lock (_sync)
        {
            if (_stopped)
            {
                socket.Dispose();
                timeout.Dispose();
                throw new VncFailure(VncEndReason.Stopped);
            }
            _socket = socket;
            _connecting = timeout;
        }
        try
        {
            // This blocks the session thread. A cancellation by Stop also lands in the "timed out"
            // branch, but Run then reports Stopped because _stopped is set.
            socket.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { throw new VncFailure(VncEndReason.Unreachable, "timed out"); }
        catch (SocketException exception)
        {
            // These two codes mean the host name could not be resolved.
            var gone = exception.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData;
            throw new VncFailure(VncEndReason.Unreachable, gone ? "not found" : exception.Message);
        }
        catch (ArgumentException exception) { throw new VncFailure(VncEndReason.Unreachable, exception.Message); }
        finally
        {
            // Cleared under the lock before Dispose, so Stop only ever cancels a source that is
            // still alive.
            lock (_sync) _connecting = null;
            timeout.Dispose();
        }

        // The writer starts only after the connect succeeds; its task is not awaited, and its
        // failures reach the session only through Abort.
        _ = Task.Run(() => WriteAsync(socket));
    }

    private async Task WriteAsync(Socket socket)
    {
        try
        {
            // The loop ends when Run completes the channel; each item is sent completely before
            // the next one starts.
            await foreach (var bytes in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                int sent = 0;
                while (sent < bytes.Length)
                {
                    // A fresh limit for every SendAsync call, so SendTimeout bounds each partial
                    // send rather than the whole message: a message that goes out in two parts may
                    // take up to twice as long.
                    using var limit = new CancellationTokenSource(SendTimeout);
                    int n = await socket.SendAsync(bytes.AsMemory(sent), SocketFlags.None,
                        limit.Token).ConfigureAwait(false);
                    // A send that reports zero bytes is treated as a broken connection instead of
                    // being retried.
                    if (n <= 0) throw new IOException("nothing sent");
                    sent += n;
                }
                // Subtracted only after the whole message has gone out, so _pending includes a
                // message that is partly sent.
                Interlocked.Add(ref _pending, -bytes.Length);
            }
        }
        catch (Exception exception)
            when (exception is SocketException or IOException or ObjectDisposedException
                  or OperationCanceledException)
        {
            // Where the receiving notices, and ends it.
            Abort(exception is OperationCanceledException ? "the server takes nothing more" : exception.Message);
        }
    }

    // Ends the connection for a fault; it is reported as lost, not as stopped.
    private void Abort(string why)
    {
        // Abort does not set _stopped, so Run reports Lost with the reason. The shutdown and
        // dispose wake the session thread's blocking receive, which then unwinds Run.
        lock (_sync)
        {
            _ready = false;
            // ??= keeps the first reason when the writer and SendInput both abort.
            _abortReason ??= why;
            try { _socket?.Shutdown(SocketShutdown.Both); }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }
            _socket?.Dispose();
        }
    }

    // For what the protocol cannot leave out; an error past the end.
    private void SendNow(ReadOnlySpan<byte> bytes)
    {
        // Unlike SendInput this ignores _ready and MaxPendingBytes, so protocol messages such as
        // update requests are queued even before the session is ready. After Stop it throws, so
        // the session thread unwinds.
        lock (_sync) { if (_stopped) throw new VncFailure(VncEndReason.Stopped); }
        // Counted before queuing so the writer's subtraction can never drive _pending below what
        // is truly queued.
        Interlocked.Add(ref _pending, bytes.Length);
        _outgoing.Writer.TryWrite(bytes.ToArray());
    }

    // For what comes of the person; ignored when not connected or too much already wants the server.
    private void SendInput(ReadOnlySpan<byte> bytes)
    {
        // Input arriving before the session is ready, or after it closes, is silently dropped.
        lock (_sync) { if (!_ready || _stopped) return; }
        // Going over the limit ends the whole connection instead of dropping one event. For
        // example, with the 8 MiB default and 8 MiB minus 4 bytes pending, a 6-byte pointer event
        // aborts.
        if (Interlocked.Read(ref _pending) + bytes.Length > MaxPendingBytes)
        {
            Abort("the server takes nothing more");
            return;
        }
        Interlocked.Add(ref _pending, bytes.Length);
        // ToArray copies the caller's span, often stack memory, so the queue owns its bytes.
        _outgoing.Writer.TryWrite(bytes.ToArray());
    }

    /// <summary>
    /// Called only when every buffered byte has been consumed, so it restarts the buffer at offset
    /// 0 and takes up to 65536 fresh bytes.
    /// </summary>
    private void FillInput()
    {
        _inputStart = _inputEnd = 0;
        int n = (_socket ?? throw new VncFailure(VncEndReason.Stopped))
            .Receive(_input, 0, _input.Length, SocketFlags.None);
        // Zero bytes means the peer closed the stream, reported as Lost.
        if (n <= 0) throw new VncFailure(VncEndReason.Lost);
        _inputEnd = n;
    }

    /// <summary>
    /// Blocks until target is completely filled, refilling _input as many times as needed.
    /// </summary>
    private void Read(Span<byte> target)
    {
        int filled = 0;
        while (filled < target.Length)
        {
            if (_inputStart == _inputEnd) FillInput();
            int taken = Math.Min(target.Length - filled, _inputEnd - _inputStart);
            _input.AsSpan(_inputStart, taken).CopyTo(target[filled..]);
            _inputStart += taken;
            filled += taken;
        }
    }

    private byte[] Read(int count)
    {
        var bytes = new byte[count];
        Read(bytes);
        return bytes;
    }

    /// <summary>
    /// Reads one byte directly, without the span copy the wider readers use.
    /// </summary>
    private int U8()
    {
        if (_inputStart == _inputEnd) FillInput();
        return _input[_inputStart++];
    }

    /// <summary>
    /// Big-endian: bytes 01 02 give 258.
    /// </summary>
    private int U16()
    {
        Span<byte> b = stackalloc byte[2]; Read(b);
        return (b[0] << 8) | b[1];
    }

    /// <summary>
    /// Returned as long so values of 2^31 and above stay positive: bytes 80 00 00 00 give
    /// 2147483648.
    /// </summary>
    private long U32()
    {
        Span<byte> b = stackalloc byte[4]; Read(b);
        return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
    }

    private string Text(long count)
    {
        // Accepts lengths from 0 up to 1 MiB minus one byte, decoded as UTF-8.
        if (count is < 0 or >= 1 << 20) throw new VncFailure(VncEndReason.Lost, "bad text length");
        return System.Text.Encoding.UTF8.GetString(Read((int)count));
    }
    /// <summary>
    /// Writes the low 16 bits of value, high byte first.
    /// </summary>
    private static void Be16(Span<byte> target, int value) { target[0] = (byte)(value >> 8); target[1] = (byte)value; }
    private static void Be32(Span<byte> target, uint value)
    { target[0] = (byte)(value >> 24); target[1] = (byte)(value >> 16);
      target[2] = (byte)(value >> 8); target[3] = (byte)value; }

    /// <summary>
    /// The 10-byte request: message type, incremental flag, x and y of 0, then the full width and
    /// height.
    /// </summary>
    private void RequestUpdate(bool incremental)
    {
        Span<byte> b = stackalloc byte[10];
        b[0] = VncProtocol.FramebufferUpdateRequest;
        b[1] = (byte)(incremental ? 1 : 0);
        Be16(b[2..], 0); Be16(b[4..], 0); Be16(b[6..], _width); Be16(b[8..], _height);
        SendNow(b);
    }
    /// <summary>
    /// Each side must lie from 1 to 16384 and the product must fit MaxScreenPixels. 16384 × 16384
    /// passes the side test but fails the total; 8192 × 6144 is exactly 48 Mi pixels and passes.
    /// </summary>
    private static bool ScreenSizeOk(int width, int height)
        => width > 0 && height > 0 && width <= 16384 && height <= 16384
           && (long)width * height <= MaxScreenPixels;

    private void Receive()
    {
        while (true)
        {
            // Receive returns only by exception; each pass reads one message type and then its
            // body.
            int message = U8();
            switch (message)
            {
                case VncProtocol.ServerFramebufferUpdate:
                    FramebufferUpdate();
                    // A new incremental request follows each update, so one request is always
                    // outstanding.
                    RequestUpdate(true);
                    break;
                case VncProtocol.ServerSetColourMap:
                    // The colour map is read and discarded: 3 header bytes, a 16-bit count, then 6
                    // bytes per colour.
                    Read(3); Read(U16() * 6);
                    break;
                case VncProtocol.ServerBell:
                    Bell?.Invoke();
                    break;
                case VncProtocol.ServerCutText:
                {
                    // Three padding bytes, then a 32-bit length capped below 8 MiB; Latin-1 turns
                    // each byte into one character.
                    Read(3);
                    long length = U32();
                    if (length is < 0 or >= 8 * 1024 * 1024) throw new VncFailure(VncEndReason.Lost, "bad clipboard length");
                    // The handler runs on the session thread, so a slow handler delays all screen
                    // decoding.
                    ClipboardReceived?.Invoke(System.Text.Encoding.Latin1.GetString(Read((int)length)));
                    break;
                }
                default:
                    throw new VncFailure(VncEndReason.Lost, $"unknown message {message}");
            }
        }
    }

    private void FramebufferUpdate()
    {
        // Skips a padding byte. The loop then grows left, top, right and bottom to bound all drawn
        // rectangles, so Frames gets a single update.
        U8();
        int count = U16();
        int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0;
        for (int i = 0; i < count; i++)
        {
            int x = U16(), y = U16(), w = U16(), h = U16();
            int encoding = (int)U32();
            // Counted before decoding, so rectangles that are then rejected are counted too.
            lock (_counts) _counts[encoding] = _counts.GetValueOrDefault(encoding) + 1;
            // A resize allocates a new zeroed buffer and resets the dirty box, because rectangles
            // drawn earlier in this update belonged to the old buffer. 1024 × 768 gives 3,145,728
            // bytes.
            if (encoding == VncProtocol.EncodingDesktopSize)
            {
                if (!ScreenSizeOk(w, h))
                    throw new VncFailure(VncEndReason.Unsupported, "screen size");
                _width = w; _height = h;
                _screen = new byte[w * h * 4];
                Frames.Reset(w, h);
                Resized?.Invoke(w, h);
                left = int.MaxValue; top = int.MaxValue; right = 0; bottom = 0;
                continue;
            }
            // Cursor rectangles neither touch _screen nor widen the dirty box; their x and y are
            // the hotspot.
            if (encoding == VncProtocol.EncodingCursor)
            {
                Cursor(w, h, x, y);
                continue;
            }
            // The fields are 16-bit, so these sums cannot overflow an int; the check comes before
            // the zero-size skip.
            if (x + w > _width || y + h > _height)
                throw new VncFailure(VncEndReason.Lost, "update outside the screen");
            // A rectangle with no area changes no pixel and leaves the dirty box as it is.
            if (w == 0 || h == 0) continue;
            switch (encoding)
            {
                case VncProtocol.EncodingRaw: Raw(x, y, w, h); break;
                case VncProtocol.EncodingCopyRect: CopyRect(x, y, w, h); break;
                case VncProtocol.EncodingHextile: Hextile(x, y, w, h); break;
                case VncProtocol.EncodingZlib: ZlibRect(x, y, w, h); break;
                case VncProtocol.EncodingZrle: ZrleRect(x, y, w, h); break;
                default: throw new VncFailure(VncEndReason.Unsupported, $"encoding {encoding}");
            }
            left = Math.Min(left, x); top = Math.Min(top, y);
            right = Math.Max(right, x + w); bottom = Math.Max(bottom, y + h);
        }
        // An update that drew nothing, such as one with only a cursor rectangle, raises neither
        // Frames.Update nor Updated.
        if (right <= left || bottom <= top) return;
        // The stride is a full screen row, _width * 4 bytes.
        Frames.Update(_screen, _width * 4, left, top, right - left, bottom - top);
        Updated?.Invoke();
    }

    /// <summary>
    /// Each row is read straight into its place in _screen, byte for byte as the server sends it.
    /// </summary>
    private void Raw(int x, int y, int w, int h)
    {
        for (int row = 0; row < h; row++)
            Read(_screen.AsSpan(((y + row) * _width + x) * 4, w * 4));
    }

    private void CopyRect(int x, int y, int w, int h)
    {
        int fromX = U16(), fromY = U16();
        // The source must lie inside the screen; the destination was already checked by the
        // caller.
        if (fromX + w > _width || fromY + h > _height)
            throw new VncFailure(VncEndReason.Lost, "copy outside the screen");
        // When the source is above the destination the rows are copied bottom-up, so an
        // overlapping source row is read before it is overwritten. Overlap within a row is handled
        // by Span.CopyTo.
        bool down = fromY < y;
        for (int i = 0; i < h; i++)
        {
            int row = down ? h - 1 - i : i;
            _screen.AsSpan(((fromY + row) * _width + fromX) * 4, w * 4)
                .CopyTo(_screen.AsSpan(((y + row) * _width + x) * 4, w * 4));
        }
    }
    /// <summary>
    /// Paints a solid rectangle with alpha 0xFF; callers have already bounds-checked it.
    /// </summary>
    private void Fill(int x, int y, int w, int h, byte blue, byte green, byte red)
    {
        for (int row = y; row < y + h; row++)
        {
            int i = (row * _width + x) * 4;
            for (int column = 0; column < w; column++)
            {
                _screen[i] = blue; _screen[i + 1] = green; _screen[i + 2] = red; _screen[i + 3] = 0xFF;
                i += 4;
            }
        }
    }

    /// <summary>
    /// Tiles are visited row by row and left to right, and the last tile of a row or column is cut
    /// short. For example, were the tile size 16, a width of 40 would give tiles 16, 16 and 8 wide.
    /// Background and foreground are declared outside the loops, so a tile that does not send them
    /// reuses the previous tile's colours.
    /// </summary>
    private void Hextile(int x, int y, int w, int h)
    {
        (byte blue, byte green, byte red) background = default, foreground = default;
        // Colours arrive as 4-byte pixels, of which only the first three are used.
        Span<byte> colour = stackalloc byte[4];
        for (int tileY = y; tileY < y + h; tileY += VncProtocol.HextileTile)
        {
            int tileHeight = Math.Min(VncProtocol.HextileTile, y + h - tileY);
            for (int tileX = x; tileX < x + w; tileX += VncProtocol.HextileTile)
            {
                int tileWidth = Math.Min(VncProtocol.HextileTile, x + w - tileX);
                int kind = U8();
                // A raw tile carries its pixels directly and ignores every other flag.
                if ((kind & VncProtocol.HextileRaw) != 0)
                {
                    Raw(tileX, tileY, tileWidth, tileHeight);
                    continue;
                }
                if ((kind & VncProtocol.HextileBackground) != 0) { Read(colour); background = (colour[0], colour[1], colour[2]); }
                if ((kind & VncProtocol.HextileForeground) != 0) { Read(colour); foreground = (colour[0], colour[1], colour[2]); }
                // Every tile that is not raw is painted with the background first, and its
                // subrectangles are drawn over it.
                Fill(tileX, tileY, tileWidth, tileHeight, background.blue, background.green, background.red);
                if ((kind & VncProtocol.HextileSubrects) == 0) continue;
                int subrects = U8();
                // Bit 16 marks subrectangles with their own colour: 6 bytes each (a 4-byte pixel
                // plus 2 geometry bytes) instead of 2.
                bool coloured = (kind & 16) != 0;
                var parts = Read(subrects * (coloured ? 6 : 2));
                int at = 0;
                for (int subrect = 0; subrect < subrects; subrect++)
                {
                    var ink = foreground;
                    if (coloured) { ink = (parts[at], parts[at + 1], parts[at + 2]); at += 4; }
                    // The first byte packs x in its high nibble and y in its low one; the second
                    // stores width and height minus one. For example, 0x21 0x30 means x 2, y 1,
                    // width 4, height 1.
                    int sx = parts[at] >> 4, sy = parts[at] & 0x0F;
                    int sw = (parts[at + 1] >> 4) + 1, sh = (parts[at + 1] & 0x0F) + 1;
                    at += 2;
                    if (sx + sw > tileWidth || sy + sh > tileHeight)
                        throw new VncFailure(VncEndReason.Lost, "bad hextile");
                    Fill(tileX + sx, tileY + sy, sw, sh, ink.blue, ink.green, ink.red);
                }
            }
        }
    }

    /// <summary>
    /// The allowed length is the unpacked size plus an eighth plus 64 KiB, capped at 128 MiB; for
    /// 16384 unpacked bytes that is 83968. The buffer grows to the larger of the length and double
    /// its size, but the doubling never exceeds the limit.
    /// </summary>
    private int ReadCompressed(string what, int unpackedLimit)
    {
        long length = U32();
        long limit = Math.Min(128L * 1024 * 1024, unpackedLimit + unpackedLimit / 8L + (1 << 16));
        if (length < 0 || length > limit) throw new VncFailure(VncEndReason.Lost, $"bad {what} length");
        if (_compressed.Length < length)
            _compressed = new byte[(int)Math.Max(length, Math.Min(limit, _compressed.Length * 2L))];
        Read(_compressed.AsSpan(0, (int)length));
        return (int)length;
    }
    // The most inflated bytes a rectangle may take: a pixel scanned and its palette entry,
    // whichever is longer, a pixel run where there is nothing to compress,
    // with a complete tile for run counts, palette counts and tile bytes.
    internal static int ZrleLimit(int w, int h)
        => 4 * w * h + 382 * ((w + 63) / 64) * ((h + 63) / 64);

    /// <summary>
    /// The inflated data must cover the whole rectangle at 4 bytes per pixel; it is then copied row
    /// by row into _screen.
    /// </summary>
    private void ZlibRect(int x, int y, int w, int h)
    {
        int length = ReadCompressed("zlib", w * h * 4);
        var data = _zlib.Inflate(_compressed, length, w * h * 4, w * h * 4);
        if (data.Length < w * h * 4) throw new VncFailure(VncEndReason.Lost, "short zlib data");
        for (int row = 0; row < h; row++)
            data.Slice(row * w * 4, w * 4).CopyTo(_screen.AsSpan(((y + row) * _width + x) * 4, w * 4));
    }

    // ZRLE data is read from the inflated bytes.
    private byte[] _z = [];
    /// <summary>
    /// _zPos is the read position in _z, and _zLength is how many of its bytes are valid for the
    /// current rectangle.
    /// </summary>
    private int _zPos, _zLength;
    private readonly Inflater _zrle = new(), _zlib = new();
    /// <summary>
    /// Every ZRLE read is bounds-checked against _zLength, so truncated data fails instead of
    /// reading stale bytes.
    /// </summary>
    private int ZByte()
    {
        if (_zPos >= _zLength) throw new VncFailure(VncEndReason.Lost, "short ZRLE data");
        return _z[_zPos++];
    }
    /// <summary>
    /// ZRLE pixels are 3 bytes each, stored as blue, green, red.
    /// </summary>
    private (byte, byte, byte) ZPixel()
    {
        if (_zPos + 3 > _zLength) throw new VncFailure(VncEndReason.Lost, "short ZRLE data");
        _zPos += 3; return (_z[_zPos - 3], _z[_zPos - 2], _z[_zPos - 1]);
    }
    /// <summary>
    /// The length is one plus the sum of the bytes, continuing while a byte is 255: bytes 255, 4
    /// give 260.
    /// </summary>
    private int ZRunLength()
    {
        int length = 1, part;
        do { part = ZByte(); length += part; } while (part == 255);
        return length;
    }
    /// <summary>
    /// index counts pixels across the tile row by row, so tw turns it into a column and row inside
    /// the tile.
    /// </summary>
    private void ZSet(int tx, int ty, int tw, int index, (byte blue, byte green, byte red) colour)
    {
        int i = ((ty + index / tw) * _width + tx + index % tw) * 4;
        _screen[i] = colour.blue; _screen[i + 1] = colour.green; _screen[i + 2] = colour.red; _screen[i + 3] = 0xFF;
    }

    private void ZrleRect(int x, int y, int w, int h)
    {
        int limit = ZrleLimit(w, h);
        int length = ReadCompressed("ZRLE", limit);
        // The inflated bytes are copied into _z, which grows by doubling, and ZByte and ZPixel
        // then read from there.
        var data = _zrle.Inflate(_compressed, length, w * h * 3 + 64, limit);
        if (_z.Length < data.Length) _z = new byte[Math.Max(data.Length, _z.Length * 2)];
        data.CopyTo(_z);
        _zPos = 0; _zLength = data.Length;
        // 127 entries cover every palette size accepted: 2 to 16 packed, and 2 to 127 for
        // subencodings 130 to 255.
        var palette = new (byte, byte, byte)[127];
        for (int tileY = y; tileY < y + h; tileY += VncProtocol.ZrleTile)
        {
            int tileHeight = Math.Min(VncProtocol.ZrleTile, y + h - tileY);
            for (int tileX = x; tileX < x + w; tileX += VncProtocol.ZrleTile)
            {
                int tileWidth = Math.Min(VncProtocol.ZrleTile, x + w - tileX);
                int subencoding = ZByte();
                int pixels = tileWidth * tileHeight;
                if (subencoding is >= 2 and <= 16)
                {
                    // Indexes of the palette: 4 bits at most when the palette is kept to 16 colours.
                    for (int i = 0; i < subencoding; i++) palette[i] = ZPixel();
                    // 2 colours use 1 bit, 3 or 4 use 2 bits, 5 to 16 use 4 bits. Each row starts
                    // on a fresh byte, so a 7-pixel row at 2 bits takes 2 bytes.
                    int bitsPerIndex = subencoding == 2 ? 1 : subencoding <= 4 ? 2 : 4;
                    for (int row = 0; row < tileHeight; row++)
                    {
                        int packed = 0, bitsLeft = 0;
                        for (int i = 0; i < tileWidth; i++)
                        {
                            if (bitsLeft == 0) { packed = ZByte(); bitsLeft = 8; }
                            bitsLeft -= bitsPerIndex;
                            int index = (packed >> bitsLeft) & ((1 << bitsPerIndex) - 1);
                            if (index >= subencoding) throw new VncFailure(VncEndReason.Lost, "bad ZRLE palette");
                            ZSet(tileX, tileY, tileWidth, row * tileWidth + i, palette[index]);
                        }
                    }
                    continue;
                }
                // Plain run-length: each run is a pixel followed by its length, and runs may wrap
                // across tile rows.
                if (subencoding == 128)
                {
                    int filled = 0;
                    while (filled < pixels)
                    {
                        var pixel = ZPixel();
                        int run = ZRunLength();
                        if (filled + run > pixels) throw new VncFailure(VncEndReason.Lost, "bad ZRLE run");
                        for (int i = filled; i < filled + run; i++) ZSet(tileX, tileY, tileWidth, i, pixel);
                        filled += run;
                    }
                    continue;
                }
                // Palette run-length: the low 7 bits index the palette, and the top bit says a run
                // length follows; without it the run is one pixel. Subencoding 129 and values 17
                // to 127 fall through to the bad-tile error.
                if (subencoding >= 130)
                {
                    int paletteSize = subencoding - 128;
                    for (int i = 0; i < paletteSize; i++) palette[i] = ZPixel();
                    int filled = 0;
                    while (filled < pixels)
                    {
                        int value = ZByte();
                        int index = value & 127;
                        if (index >= paletteSize) throw new VncFailure(VncEndReason.Lost, "bad ZRLE palette");
                        int run = (value & 128) != 0 ? ZRunLength() : 1;
                        if (filled + run > pixels) throw new VncFailure(VncEndReason.Lost, "bad ZRLE run");
                        for (int i = filled; i < filled + run; i++) ZSet(tileX, tileY, tileWidth, i, palette[index]);
                        filled += run;
                    }
                    continue;
                }
                // One colour fills the whole tile.
                if (subencoding == 1)
                {
                    var pixel = ZPixel();
                    Fill(tileX, tileY, tileWidth, tileHeight, pixel.Item1, pixel.Item2, pixel.Item3);
                    continue;
                }
                if (subencoding == 0)
                {
                    // In line: a pixel for each one of the pixels.
                    for (int i = 0; i < pixels; i++) ZSet(tileX, tileY, tileWidth, i, ZPixel());
                    continue;
                }
                throw new VncFailure(VncEndReason.Lost, "bad ZRLE tile");
            }
        }
    }
    /// <summary>
    /// Colours come as w*h 4-byte pixels, then a mask of (w+7)/8 bytes per row with the leftmost
    /// pixel in the top bit. Both are read before the zero-size check so the stream stays aligned.
    /// With w 10 a row has 2 mask bytes, and pixel 9 is bit 0x40 of the second.
    /// </summary>
    private void Cursor(int w, int h, int hotX, int hotY)
    {
        if (w > 512 || h > 512) throw new VncFailure(VncEndReason.Lost, "bad cursor size");
        var colours = Read(w * h * 4);
        int rowBytes = (w + 7) / 8;
        var mask = Read(rowBytes * h);
        if (w == 0 || h == 0) { CursorChanged?.Invoke(null); return; }
        var shape = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                bool visible = (mask[y * rowBytes + x / 8] & (0x80 >> (x % 8))) != 0;
                shape[i] = colours[i]; shape[i + 1] = colours[i + 1]; shape[i + 2] = colours[i + 2];
                // Mask bits become alpha: a set bit is opaque, a clear one fully transparent.
                shape[i + 3] = visible ? (byte)0xFF : (byte)0x00;
            }
        CursorChanged?.Invoke(new VncCursor(shape, w, h, hotX, hotY));
    }

    /// <summary>Moves the pointer; the buttons as the protocol counts them (bit 0 left, 1 middle, 2 right, 3 up, 4 down).</summary>
    public void Pointer(int x, int y, int buttons)
    {
        // Coordinates are clamped to 0 through 65535, so negative values go to 0; only the low 8
        // bits of buttons are sent.
        Span<byte> b = stackalloc byte[6];
        b[0] = VncProtocol.PointerEvent;
        b[1] = (byte)buttons;
        Be16(b[2..], Math.Clamp(x, 0, 0xFFFF));
        Be16(b[4..], Math.Clamp(y, 0, 0xFFFF));
        SendInput(b);
    }

    /// <summary>A key, by its keysym.</summary>
    public void Key(uint keysym, bool down)
    {
        // 8 bytes: type, down flag, two bytes left as allocated, then the 32-bit keysym.
        Span<byte> b = stackalloc byte[8];
        b[0] = VncProtocol.KeyEvent;
        b[1] = (byte)(down ? 1 : 0);
        Be32(b[4..], keysym);
        SendInput(b);
    }

    /// <summary>Sends text as the servers clipboard holds it.</summary>
    public void SendClipboard(string text)
    {
        var bytes = Latin1(text);
        // Text that is empty, or 1 MiB or more, is dropped without notice.
        if (bytes.Length == 0 || bytes.Length >= 1 << 20) return;
        // The header is the type byte, 3 padding bytes and a 32-bit length, followed by the text.
        var body = new byte[8 + bytes.Length];
        body[0] = VncProtocol.ClientCutText;
        Be32(body.AsSpan(4), (uint)bytes.Length);
        bytes.CopyTo(body, 8);
        SendInput(body);
    }

    /// <summary>
    /// The clipboards text as RFB carries it, Latin-1: accents kept,
    /// a character above the 256nd becomes ? instead of going missing,
    /// and a carriage return is always a line end.
    /// </summary>
    internal static byte[] Latin1(string text)
    {
        // CRLF and lone CR both become LF first. Each rune then maps to one byte, so a surrogate
        // pair becomes a single '?': "é😀\r\n" gives E9 3F 0A.
        var normal = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var buffer = new List<byte>(normal.Length);
        foreach (var rune in normal.EnumerateRunes())
            buffer.Add(rune.Value < 256 ? (byte)rune.Value : (byte)'?');
        return buffer.ToArray();
    }
}
