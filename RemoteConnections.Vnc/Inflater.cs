using System.IO.Compression;

namespace RemoteConnections.Vnc;

/// <summary>
/// One zlib stream that lasts the whole connection, as RFB's Zlib and ZRLE send it: the header
/// only at the start, a sync flush after each rectangle. Each call hands on a rectangle's bytes
/// and takes what they inflate to; the state carries over to the next.
/// </summary>
public sealed class Inflater : IDisposable
{
    private readonly Feeder _feeder = new();
    private readonly ZLibStream _stream;
    private byte[] _output = new byte[65536];

    public Inflater() => _stream = new ZLibStream(_feeder, CompressionMode.Decompress);

    /// <summary>
    /// Inflates <paramref name="length"/> bytes of <paramref name="input"/>, all that they give
    /// up to <paramref name="limit"/> bytes; <paramref name="expected"/> sizes the buffer. The
    /// span is valid until the next call.
    /// </summary>
    public ReadOnlySpan<byte> Inflate(byte[] input, int length, int expected, int limit)
    {
        _feeder.Add(input, length);
        if (_output.Length < Math.Min(expected, limit)) _output = new byte[Math.Min(expected, limit)];
        int total = 0;
        while (total < limit)
        {
            // The buffer grows, at least doubling, up to the limit.
            if (total == _output.Length)
                Array.Resize(ref _output, (int)Math.Min(limit, _output.Length * 2L));
            int n;
            try { n = _stream.Read(_output, total, Math.Min(_output.Length, limit) - total); }
            catch (InvalidDataException exception) { throw new VncFailure(VncEndReason.Lost, exception.Message); }
            // Nothing more until the next rectangle's bytes come.
            if (n == 0) break;
            total += n;
        }
        return _output.AsSpan(0, total);
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>Gives the stream the bytes queued so far, then zero, which it takes as "wait".</summary>
    private sealed class Feeder : Stream
    {
        private byte[] _queue = new byte[65536];
        private int _start, _end;

        public void Add(byte[] bytes, int count)
        {
            // What the stream left unread moves to the front, and the new bytes go behind it.
            int left = _end - _start;
            if (_queue.Length < left + count) Array.Resize(ref _queue, Math.Max(left + count, _queue.Length * 2));
            Array.Copy(_queue, _start, _queue, 0, left);
            Array.Copy(bytes, 0, _queue, left, count);
            _start = 0; _end = left + count;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _end - _start);
            Array.Copy(_queue, _start, buffer, offset, n);
            _start += n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
