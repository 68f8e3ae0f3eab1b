/*
 * Shows a remote VNC framebuffer inside a WPF element and forwards local mouse, wheel and keyboard
 * input to a VncClient. FramesChanged can be called from any thread; it uses Interlocked and the
 * Dispatcher to merge bursts of updates into one Refresh at render priority. Refresh copies each
 * changed rectangle into a WriteableBitmap. ScreenRect centres that bitmap without enlarging it,
 * and RemotePoint maps element points back to remote pixels. Held buttons, held keys and a pending
 * dead-key accent are shared across the input handlers, and ReleaseEverything sends their releases
 * on focus loss or unload. Input is sent only after Attach, once IsConnected is true and a bitmap
 * exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteConnections.Vnc;

namespace RemoteConnections.ScreenSharing;

internal sealed class VncScreen : FrameworkElement
{
    private VncClient? _client;
    private FrameBuffer? _frames;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// -1 matches no frame generation, so the next Refresh always builds a new bitmap.
    /// </summary>
    private int _generation = -1;
    /// <summary>
    /// 1 while a Refresh is queued and not yet started, otherwise 0.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// Maps each local key held down to the keysym sent for it. A value of 0 marks a key that was
    /// consumed but has nothing to release on key-up, such as a dead key or tapped text.
    /// </summary>
    private readonly Dictionary<Key, uint> _keysDown = [];
    /// <summary>
    /// VNC pointer button mask: 1 is left, 2 is middle, 4 is right. Wheel bits are only added for
    /// the length of one message.
    /// </summary>
    private int _buttons;
    private Point _lastPoint;
    /// <summary>
    /// Wheel remainders smaller than one notch, kept so small deltas add up across events.
    /// </summary>
    private double _wheelY;
    private double _wheelX;
    private HwndSource? _source;
    private VncCursor? _remoteCursor;
    /// <summary>
    /// Accent from a dead key, waiting for the next character.
    /// </summary>
    private string? _accent;

    public VncScreen ()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Cursor = Cursors.Arrow;
        // Reads KeyboardLayout at each call, so later changes to the layout take effect without
        // replacing this delegate.
        CharacterOf = (key, shift, altGr) => VncKeyboard.Character (key, shift, altGr, KeyboardLayout);
        // Hook needs the element's PresentationSource, which only exists once it is loaded.
        Loaded += (_, _) => Hook ();
        Unloaded += (_, _) => Unhook ();
    }

    public bool IsConnected { get; set; }

    internal double? ScaleOverride { get; set; }

    internal nint KeyboardLayout { get; set; }

    internal Func<Key, bool, bool, (string Value, bool Dead)?> CharacterOf { get; set; }

    internal Action<uint, bool>? KeySent { get; set; }

    internal WriteableBitmap? Bitmap => _bitmap;

    /// <summary>
    /// Resets the generation so the next Refresh creates a bitmap for this client's frames.
    /// </summary>
    public void Attach (VncClient client)
    {
        _client = client;
        _frames = client.Frames;
        _generation = -1;
        _remoteCursor = null;
        Cursor = Cursors.Arrow;
    }

    public VncCursor? RemoteCursor
    {
        get => _remoteCursor;
        set
        {
            _remoteCursor = value;
            // Falls back to the arrow when the value is null or VncCursors.Make returns null.
            Cursor = (value is not null ? VncCursors.Make (value) : null) ?? Cursors.Arrow;
        }
    }

    public void FramesChanged ()
    {
        // Only the first call after a Refresh schedules another one; later calls return until that
        // Refresh runs.
        if (Interlocked.Exchange (ref _refreshQueued, 1) == 1)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke (Refresh, System.Windows.Threading.DispatcherPriority.Render);
    }

    internal void Refresh ()
    {
        // The flag is cleared before the change is taken, so a change that arrives during this
        // Refresh queues a new one rather than being lost.
        Interlocked.Exchange (ref _refreshQueued, 0);
        _frames?.TakeChange ((pixels, change) =>
        {
            // The bitmap is rebuilt when it is missing, when the frame generation changed, or when
            // the size differs. Scaling and layout are then recomputed for the new size.
            if (_bitmap is null || change.Generation != _generation ||
                _bitmap.PixelWidth != change.Width || _bitmap.PixelHeight != change.Height)
            {
                _bitmap = new WriteableBitmap (change.Width, change.Height, 96, 96, PixelFormats.Bgr32, null);
                _generation = change.Generation;
                UpdateScaling ();
                InvalidateVisual ();
            }

            // The pixel buffer holds the whole frame in Bgr32, so its stride is Width * 4. The
            // same rectangle is copied to the same position in the bitmap.
            _bitmap.WritePixels (new Int32Rect (change.X, change.Y, change.W, change.H), pixels,
                change.Width * 4, change.X, change.Y);
        });
    }

    /// <summary>
    /// ScaleOverride replaces both axes of the monitor's DPI scale.
    /// </summary>
    private DpiScale Dpi => ScaleOverride is { } scale ? new DpiScale (scale, scale) : VisualTreeHelper.GetDpi (this);

    internal Rect ScreenRect
    {
        get
        {
            if (_bitmap is null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return new Rect (0, 0, ActualWidth, ActualHeight);
            }

            var dpi = Dpi;
            var dipWidth = _bitmap.PixelWidth / dpi.DpiScaleX;
            var dipHeight = _bitmap.PixelHeight / dpi.DpiScaleY;
            // Capping the scale at 1 means the image never shows more than one device pixel per
            // remote pixel. Example: a 1920x1080 remote at DPI scale 1.5 is 1280x720 DIPs. In a
            // 640x480 element, scale = min(0.5, 0.667, 1) = 0.5, which gives 640x360.
            var scale = Math.Min (Math.Min (ActualWidth / dipWidth, ActualHeight / dipHeight), 1);
            var width = dipWidth * scale;
            var height = dipHeight * scale;
            // Offsets are rounded to whole device pixels, which keeps an unscaled image on the
            // pixel grid. Continuing the example: top = (480 - 360) / 2 = 60 DIPs = 90 device
            // pixels, which rounds to itself.
            var left = Math.Round ((ActualWidth - width) / 2 * dpi.DpiScaleX) / dpi.DpiScaleX;
            var top = Math.Round ((ActualHeight - height) / 2 * dpi.DpiScaleY) / dpi.DpiScaleY;
            return new Rect (left, top, width, height);
        }
    }

    /// <summary>
    /// The 0.5-pixel tolerance absorbs floating-point error when the display width equals the
    /// bitmap width.
    /// </summary>
    internal bool IsScaledDown => _bitmap is not null && ScreenRect.Width * Dpi.DpiScaleX < _bitmap.PixelWidth - 0.5;

    /// <summary>
    /// Fant smooths a shrunk image, while nearest neighbour keeps a 1:1 image sharp.
    /// </summary>
    private void UpdateScaling () => RenderOptions.SetBitmapScalingMode (this,
        IsScaledDown ? BitmapScalingMode.Fant : BitmapScalingMode.NearestNeighbor);

    protected override void OnRenderSizeChanged (SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged (sizeInfo);
        UpdateScaling ();
    }

    protected override void OnDpiChanged (DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged (oldDpi, newDpi);
        UpdateScaling ();
        InvalidateVisual ();
    }

    protected override void OnRender (DrawingContext context)
    {
        context.DrawRectangle (Brushes.Black, null, new Rect (0, 0, ActualWidth, ActualHeight));
        if (_bitmap is not null)
        {
            context.DrawImage (_bitmap, ScreenRect);
        }
    }

    /// <summary>
    /// Returns (0, 0) when nothing is displayed. Otherwise it scales the point inside ScreenRect to
    /// bitmap pixels. Example with rect (0, 60, 640, 360) and a 1920x1080 frame: point (380, 240)
    /// maps to (1140, 540). Points in the black border are clamped to the nearest edge pixel.
    /// </summary>
    internal (int X, int Y) RemotePoint (Point point)
    {
        if (_bitmap is null)
        {
            return (0, 0);
        }

        var rect = ScreenRect;
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return (0, 0);
        }

        var x = (point.X - rect.X) / rect.Width * _bitmap.PixelWidth;
        var y = (point.Y - rect.Y) / rect.Height * _bitmap.PixelHeight;
        return ((int) Math.Clamp (Math.Floor (x), 0, _bitmap.PixelWidth - 1),
                (int) Math.Clamp (Math.Floor (y), 0, _bitmap.PixelHeight - 1));
    }

    private bool CanSend => IsConnected && _client is not null && _bitmap is not null;

    internal void SendPointer (Point point)
    {
        // The position is stored even when nothing is sent, so a later forced release uses the
        // latest position.
        _lastPoint = point;
        if (!CanSend)
        {
            return;
        }

        var (x, y) = RemotePoint (point);
        _client!.Pointer (x, y, _buttons);
    }

    private static int Bit (MouseButton button) => button switch
    {
        MouseButton.Left => 0x01,
        MouseButton.Right => 0x04,
        MouseButton.Middle => 0x02,
        _ => 0,
    };

    /// <summary>
    /// A button press is recorded only when it can be sent, so ButtonUp never releases a press the
    /// server did not see.
    /// </summary>
    internal void ButtonDown (MouseButton button, Point point)
    {
        var bit = Bit (button);
        if (bit == 0 || !CanSend)
        {
            return;
        }

        _buttons |= bit;
        SendPointer (point);
    }

    internal void ButtonUp (MouseButton button, Point point)
    {
        var bit = Bit (button);
        // Ignores the release of a button that is not recorded as down.
        if (bit == 0 || (_buttons & bit) == 0)
        {
            return;
        }

        _buttons &= ~bit;
        SendPointer (point);
    }

    /// <summary>
    /// Each whole notch is sent as a press and release of a wheel button: 8 up, 16 down, 32 and 64
    /// for horizontal. Example: a delta of 180 sends one up step and keeps 60, and a following 60
    /// reaches 120 and sends another step.
    /// </summary>
    internal void Wheel (int delta, bool horizontal, Point point)
    {
        if (!CanSend)
        {
            return;
        }

        var (x, y) = RemotePoint (point);
        void Step (int bit)
        {
            _client!.Pointer (x, y, _buttons | bit);
            _client.Pointer (x, y, _buttons);
        }

        if (horizontal)
        {
            _wheelX += delta;
            while (_wheelX >= Mouse.MouseWheelDeltaForOneLine)
            {
                Step (0x40);
                _wheelX -= Mouse.MouseWheelDeltaForOneLine;
            }

            while (_wheelX <= -Mouse.MouseWheelDeltaForOneLine)
            {
                Step (0x20);
                _wheelX += Mouse.MouseWheelDeltaForOneLine;
            }
        }
        else
        {
            _wheelY += delta;
            while (_wheelY >= Mouse.MouseWheelDeltaForOneLine)
            {
                Step (0x08);
                _wheelY -= Mouse.MouseWheelDeltaForOneLine;
            }

            while (_wheelY <= -Mouse.MouseWheelDeltaForOneLine)
            {
                Step (0x10);
                _wheelY += Mouse.MouseWheelDeltaForOneLine;
            }
        }
    }

    protected override void OnMouseMove (MouseEventArgs e)
    {
        base.OnMouseMove (e);
        SendPointer (e.GetPosition (this));
    }

    protected override void OnMouseDown (MouseButtonEventArgs e)
    {
        base.OnMouseDown (e);
        Focus ();
        if (!CanSend || Bit (e.ChangedButton) == 0)
        {
            return;
        }

        // Capture keeps move and release events coming while a drag leaves the element.
        _ = CaptureMouse ();
        ButtonDown (e.ChangedButton, e.GetPosition (this));
        e.Handled = true;
    }

    protected override void OnMouseUp (MouseButtonEventArgs e)
    {
        base.OnMouseUp (e);
        if (Bit (e.ChangedButton) == 0)
        {
            return;
        }

        ButtonUp (e.ChangedButton, e.GetPosition (this));
        if (_buttons == 0 && IsMouseCaptured)
        {
            ReleaseMouseCapture ();
        }

        e.Handled = true;
    }

    protected override void OnLostMouseCapture (MouseEventArgs e)
    {
        base.OnLostMouseCapture (e);
        // When capture is lost with buttons still down, the buttons are cleared and a pointer
        // message sends that release to the server.
        if (_buttons == 0)
        {
            return;
        }

        _buttons = 0;
        SendPointer (_lastPoint);
    }

    protected override void OnMouseWheel (MouseWheelEventArgs e)
    {
        base.OnMouseWheel (e);
        Wheel (e.Delta, false, e.GetPosition (this));
        e.Handled = true;
    }

    /// <summary>
    /// Hooks raw window messages once per source, because horizontal wheel input is read from
    /// WM_MOUSEHWHEEL.
    /// </summary>
    private void Hook ()
    {
        if (_source is not null)
        {
            return;
        }

        if (PresentationSource.FromVisual (this) is not HwndSource source)
        {
            return;
        }

        _source = source;
        source.AddHook (WindowMessage);
    }

    private void Unhook ()
    {
        _source?.RemoveHook (WindowMessage);
        _source = null;
        ReleaseEverything ();
    }

    private nint WindowMessage (nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == 0x020E && CanSend && (IsMouseOver || IsMouseCaptured)) // WM_MOUSEHWHEEL
        {
            // The high word of wParam is the signed wheel delta; the cast to short keeps its sign.
            Wheel ((short) (((long) wParam >> 16) & 0xFFFF), true, Mouse.GetPosition (this));
            handled = true;
        }

        return 0;
    }

    protected override void OnKeyDown (KeyEventArgs e)
    {
        base.OnKeyDown (e);
        if (!CanSend)
        {
            return;
        }

        var key = VncKeyboard.RealKey (e);
        var modifiers = Keyboard.Modifiers;
        // Alt+F4 is left unhandled, so it reaches the local window instead of the remote.
        if (key == Key.F4 && modifiers.HasFlag (ModifierKeys.Alt))
        {
            return;
        }

        PressKey (key, modifiers.HasFlag (ModifierKeys.Shift), modifiers.HasFlag (ModifierKeys.Control), modifiers.HasFlag (ModifierKeys.Alt));
        e.Handled = true;
    }

    protected override void OnKeyUp (KeyEventArgs e)
    {
        base.OnKeyUp (e);
        if (!CanSend)
        {
            return;
        }

        ReleaseKey (VncKeyboard.RealKey (e));
        e.Handled = true;
    }

    protected override void OnLostKeyboardFocus (KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus (e);
        ReleaseEverything ();
    }

    /// <summary>
    /// KeySent observes every keysym this element sends, whether or not a client is attached.
    /// </summary>
    private void Send (uint keysym, bool down)
    {
        _client?.Key (keysym, down);
        KeySent?.Invoke (keysym, down);
    }

    private void Press (Key key, uint keysym)
    {
        _keysDown[key] = keysym;
        Send (keysym, true);
    }

    /// <summary>
    /// Presses and releases each rune's keysym in turn, and skips runes that have no keysym.
    /// </summary>
    private void Tap (string text)
    {
        foreach (var rune in text.EnumerateRunes ())
        {
            if (RemoteConnections.Vnc.Keysyms.ForCharacter (rune.Value) is { } keysym)
            {
                Send (keysym, true);
                Send (keysym, false);
            }
        }
    }

    /// <summary>
    /// The key is tried in this order: modifier, Space after a pending accent, special key, AltGr
    /// level, then the normal character level. Anything that is neither printable nor dead is
    /// ignored.
    /// </summary>
    internal void PressKey (Key key, bool shift, bool control, bool alt)
    {
        var macServer = _client?.IsAppleServer == true;
        if (VncKeyboard.Modifier (key, macServer) is { } modifier)
        {
            // Auto-repeat of a held modifier is dropped. CapsLock is an exception and is sent on
            // every press.
            if (_keysDown.ContainsKey (key) && key != Key.CapsLock)
            {
                return; // Repeating modifier key.
            }

            Press (key, modifier);
            return;
        }

        // Space after a dead key types the pending accent on its own.
        if (key == Key.Space && _accent is { } waiting)
        {
            _accent = null;
            _keysDown[key] = 0;
            WithoutAltGr (control && alt, () => Tap (waiting));
            return;
        }

        if (VncKeyboard.Special (key) is { } special)
        {
            _accent = null;
            Press (key, special);
            return;
        }

        // Control+Alt (AltGr) takes the character from the layout's AltGr level when it has one.
        (string Value, bool Dead)? altGrCharacter = null;
        var altGr = false;
        // The AltGr level is used only when it gives a dead key or a printable character.
        // Otherwise the normal level is typed with Control and Alt still held.
        if (control && alt && CharacterOf (key, shift, true) is { } altGrLevel &&
            (altGrLevel.Dead || VncKeyboard.Printable (altGrLevel.Value)))
        {
            altGrCharacter = altGrLevel;
            altGr = true;
        }

        var typed = altGrCharacter ?? CharacterOf (key, shift, false);
        if (typed is not { } character || (!character.Dead && !VncKeyboard.Printable (character.Value)))
        {
            return;
        }

        if (character.Dead)
        {
            // A second dead key types both accents.
            if (_accent is { } first)
            {
                _accent = null;
                _keysDown[key] = 0;
                WithoutAltGr (altGr, () =>
                {
                    Tap (first);
                    Tap (character.Value);
                });
                return;
            }

            // A first dead key sends nothing and only stores its accent.
            _accent = character.Value;
            _keysDown[key] = 0;
            return;
        }

        var text = character.Value;
        if (_accent is { } accent)
        {
            _accent = null;
            // When the accent and the character compose, one combined character is sent. Otherwise
            // the accent is typed alone, followed by the character.
            if (VncKeyboard.Compose (accent, text) is { } composed)
            {
                text = composed;
            }
            else
            {
                WithoutAltGr (altGr, () => Tap (accent));
            }
        }

        var runes = text.EnumerateRunes ().ToList ();
        // A single character with a keysym stays pressed until key-up releases it. Multi-character
        // text is tapped at once instead.
        if (runes.Count == 1 && RemoteConnections.Vnc.Keysyms.ForCharacter (runes[0].Value) is { } keysym)
        {
            WithoutAltGr (altGr, () => Press (key, keysym));
        }
        else
        {
            _keysDown[key] = 0; // Nothing physical to release on key-up.
            WithoutAltGr (altGr, () => Tap (text));
        }
    }

    /// <summary>
    /// Releases the held Control and Alt keys while a character produced with AltGr is typed,
    /// then presses them again.
    /// </summary>
    private void WithoutAltGr (bool altGr, Action type)
    {
        if (!altGr)
        {
            type ();
            return;
        }

        // The snapshot holds the keysyms of the Control and Alt keys currently held. They are
        // released before typing and pressed again afterwards, in the same order.
        var pressed = _keysDown.Where (k => k.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
                               .ToList ();
        foreach (var (_, keysym) in pressed)
        {
            Send (keysym, false);
        }

        type ();

        foreach (var (_, keysym) in pressed)
        {
            Send (keysym, true);
        }
    }

    internal void ReleaseKey (Key key)
    {
        // Entries with keysym 0 are removed without sending anything.
        if (_keysDown.Remove (key, out var keysym) && keysym != 0)
        {
            Send (keysym, false);
        }
    }

    /// <summary>
    /// Sends a release for every held key and button, clears the pending accent, and gives up mouse
    /// capture.
    /// </summary>
    public void ReleaseEverything ()
    {
        foreach (var keysym in _keysDown.Values.Where (k => k != 0).ToList ())
        {
            Send (keysym, false);
        }

        _keysDown.Clear ();
        _accent = null;
        if (_buttons != 0)
        {
            _buttons = 0;
            SendPointer (_lastPoint);
        }

        if (IsMouseCaptured)
        {
            ReleaseMouseCapture ();
        }
    }
}
