namespace RemoteConnections.Vnc;

/// <summary>
/// The screen as the session thread last drew it, handed to the UI thread. The session thread
/// copies each changed box in; the UI thread takes what changed since it last looked.
/// </summary>
public sealed class FrameBuffer
{
    private readonly object _sync = new();
    // Four bytes a pixel (Bgr32), rows _width * 4 bytes apart.
    private byte[] _pixels = [];
    private int _generation, _width, _height;
    // The union of the boxes changed since the last TakeChange; empty while right <= left.
    private int _left, _top, _right, _bottom;

    /// <summary>A new screen of this size, black and wholly changed; a new generation.</summary>
    public void Reset(int width, int height)
    {
        lock (_sync)
        {
            _generation++;
            _width = width; _height = height;
            _pixels = new byte[width * height * 4];
            (_left, _top, _right, _bottom) = (0, 0, width, height);
        }
    }

    /// <summary>Copies a box of <paramref name="screen"/>, whose rows are <paramref name="stride"/> bytes apart.</summary>
    public void Update(byte[] screen, int stride, int x, int y, int w, int h)
    {
        lock (_sync)
        {
            // A box that does not fit this generation belongs to another size.
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > _width || y + h > _height) return;
            for (int row = y; row < y + h; row++)
                Array.Copy(screen, row * stride + x * 4, _pixels, (row * _width + x) * 4, w * 4);
            if (_right <= _left) (_left, _top, _right, _bottom) = (x, y, x + w, y + h);
            else (_left, _top, _right, _bottom) = (Math.Min(_left, x), Math.Min(_top, y),
                Math.Max(_right, x + w), Math.Max(_bottom, y + h));
        }
    }

    /// <summary>
    /// Hands the whole frame and the box changed since the last call to <paramref name="take"/>,
    /// under the lock so no update lands mid-copy; nothing when nothing changed.
    /// </summary>
    public void TakeChange(Action<byte[], FrameChange> take)
    {
        lock (_sync)
        {
            if (_right <= _left || _bottom <= _top) return;
            var change = new FrameChange(_generation, _width, _height,
                _left, _top, _right - _left, _bottom - _top);
            _left = _top = _right = _bottom = 0;
            take(_pixels, change);
        }
    }
}

/// <summary>The box of a frame that changed: X, Y, W, H within a frame of Width by Height.</summary>
public readonly record struct FrameChange(int Generation, int Width, int Height, int X, int Y, int W, int H);
