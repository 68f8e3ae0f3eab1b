/*
 * Emulates a character terminal in memory. Feed decodes UTF-8 bytes, rejoins surrogate pairs and
 * passes each code point to Process, a state machine that either prints it through Print or
 * collects escape, CSI and OSC sequences and dispatches them to cursor, erase, scroll, mode and
 * style handlers. All handlers share the cursor (_x, _y, _wrapPending), the current pen colours
 * and style, the scroll margins _top/_bottom and the active line array _lines, which points at
 * either the main or the alternate screen. Rows that line feeds scroll off the top of the main
 * screen, or that a shrinking resize trims, go into capped scrollback, and Line, Text and WordAt
 * address scrollback and screen as one sequence. Query responses leave through the Reply event,
 * and Version is bumped after each non-empty Feed and each effective Resize so a UI can poll for
 * changes.
 */
using System.Text;

namespace RemoteConnections.Core.Terminal;

/// <summary>
/// A complete model of a character terminal: cells, cursor, scrolling
/// regions, tab stops, scrollback and the mode flags that full-screen
/// programs flip at startup. No I/O and no UI; feed it bytes and it turns
/// into cells.
///
/// Robustness is the contract here more than feature count: no input
/// sequence of any length may make it throw or grow without bounds, because
/// its input is whatever a remote host chooses to say.
/// </summary>
public sealed class TerminalScreen
{
    /// <summary>
    /// Scrollback is trimmed back to this many lines only once it exceeds it by 200, so trimming
    /// runs once per 200 added lines rather than on every line.
    /// </summary>
    public const int MaxScrollback = 5000;

    /// <summary>
    /// Escape follows ESC, EscapeIntermediate follows ESC plus a 0x20–0x2F byte, and Csi collects
    /// parameters. CsiIgnore swallows a malformed CSI up to its final byte. Osc and OscEscape
    /// collect an operating-system string, and Ignore and IgnoreEscape skip DCS, SOS, PM and APC
    /// strings until ESC \.
    /// </summary>
    private enum State
    {
        Ground, Escape, EscapeIntermediate, Csi, CsiIgnore,
        Osc, OscEscape, Ignore, IgnoreEscape
    }

    /// <summary>
    /// Oldest history first; AddScrollback appends at the end and trims from the front.
    /// </summary>
    private readonly List<TerminalLine> _scrollback = new();
    /// <summary>
    /// The active screen, always aliasing either _main or _alternate; every drawing method writes
    /// through it.
    /// </summary>
    private TerminalLine[] _lines;
    private TerminalLine[] _main;
    /// <summary>
    /// Null except while the alternate screen is in use; LeaveAlternate drops it, so each entry
    /// starts from a fresh buffer.
    /// </summary>
    private TerminalLine[]? _alternate;
    /// <summary>
    /// One flag per column; true marks a tab stop. Rebuilt with a stop every eight columns by reset
    /// and resize.
    /// </summary>
    private bool[] _tabs;
    /// <summary>
    /// Zero-based cursor position in _lines; _y is absolute even when origin mode is on.
    /// </summary>
    private int _x, _y;
    /// <summary>
    /// Set when a glyph lands in the last column with auto-wrap on, so the next printable wraps
    /// first; most cursor movements clear it.
    /// </summary>
    private bool _wrapPending;
    /// <summary>
    /// Pen colours, -1 meaning the default; 0–15 are palette indices from SGR, and other values
    /// come from ExtendedColor.
    /// </summary>
    private int _foreground = -1, _background = -1;
    private CellStyle _style;
    /// <summary>
    /// Inclusive scroll-region rows; LineFeed and ReverseIndex scroll only inside them.
    /// </summary>
    private int _top, _bottom;
    /// <summary>
    /// Whether G0 and G1 are designated as the line-drawing set (ESC ( 0 / ESC ) 0), and whether SO
    /// has shifted printing to G1.
    /// </summary>
    private bool _g0Lines, _g1Lines, _useG1;
    /// <summary>
    /// Last printed code point, repeated by CSI b.
    /// </summary>
    private int _lastRune = ' ';

    // State saved by DECSC for each screen buffer.
    private struct Saved
    {
        public int X, Y, Foreground, Background;
        public CellStyle Style;
        /// <summary>
        /// Set tells a real save apart from the default struct; RestoreCursor homes the cursor when
        /// it is false.
        /// </summary>
        public bool Origin, G0Lines, G1Lines, UseG1, WrapPending, Set;
    }
    /// <summary>
    /// One save per screen, so saving on the alternate screen does not overwrite the main screen's
    /// save.
    /// </summary>
    private Saved _savedMain, _savedAlternate;

    // Parser state.
    private State _state = State.Ground;
    /// <summary>
    /// Parameter values, -1 for an omitted one; _subParams runs in parallel and flags values
    /// introduced by ':'.
    /// </summary>
    private readonly List<int> _params = new(16);
    private readonly List<bool> _subParams = new(16);
    /// <summary>
    /// -1 until a digit arrives, so an empty parameter stays distinguishable from an explicit zero.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// _anyParam records that a digit or separator was seen; it decides whether the final byte
    /// pushes a pending parameter and whether a private marker is still legal.
    /// </summary>
    private bool _currentIsSub, _anyParam;
    /// <summary>
    /// _private holds a CSI marker byte such as '?' or '&gt;'; _intermediate holds the last
    /// 0x20–0x2F byte of an escape or CSI sequence, default when none.
    /// </summary>
    private char _private, _intermediate;
    /// <summary>
    /// OSC text, capped at 4096 chars by Process.
    /// </summary>
    private readonly StringBuilder _osc = new();
    /// <summary>
    /// A stateful decoder keeps the tail of an incomplete UTF-8 sequence between Feed calls;
    /// invalid bytes decode to U+FFFD instead of throwing.
    /// </summary>
    private readonly Decoder _utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: false).GetDecoder();
    /// <summary>
    /// Reused output buffer, grown to fit the largest chunk seen so far.
    /// </summary>
    private char[] _chars = new char[4096];

    // Modes.
    public bool CursorVisible { get; private set; } = true;
    public int CursorShape { get; private set; }
    public bool ApplicationCursorKeys { get; private set; }
    public bool ApplicationKeypad { get; private set; }
    public bool AutoWrap { get; private set; } = true;
    public bool BracketedPaste { get; private set; }
    public bool NewLineMode { get; private set; }
    public bool OriginMode { get; private set; }
    public bool InsertMode { get; private set; }
    public bool ReverseVideo { get; private set; }
    /// <summary>
    /// True only while _lines points at the allocated alternate buffer.
    /// </summary>
    public bool AlternateScreen => _alternate != null && _lines == _alternate;
    /// <summary>
    /// The mouse mode number last enabled (9 or 1000–1003), or 0 when off.
    /// </summary>
    public int MouseTracking { get; private set; }
    /// <summary>Window title set through OSC 0/2. Empty while unset.</summary>
    public string Title { get; private set; } = "";

    /// <summary>Query responses destined for the host (cursor position,
    /// device attributes). Not sent by this class; the caller wires it to
    /// the connection's input.</summary>
    public event Action<byte[]>? Reply;

    /// <summary>Raised on BEL.</summary>
    public event Action? Bell;

    /// <summary>
    /// Widths below 2 and heights below 1 are raised, so later code can count on at least one row
    /// and on a last column distinct from the first.
    /// </summary>
    public TerminalScreen(int columns = 80, int rows = 24)
    {
        Columns = Math.Max(2, columns);
        Rows = Math.Max(1, rows);
        _main = NewLines(Columns, Rows);
        _lines = _main;
        _tabs = DefaultTabs(Columns);
        // Margins start as the whole screen.
        _bottom = Rows - 1;
    }

    // MARK: Geometry

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    /// <summary>Cursor column; stays on the last column while a wrap is pending.</summary>
    public int CursorX => _x;
    public int CursorY => _y;

    public int ScrollbackCount => _scrollback.Count;

    /// <summary>Scrollback plus the visible screen.</summary>
    public int LineCount => _scrollback.Count + Rows;

    /// <summary>Any line, addressed across scrollback and screen:
    /// indices below ScrollbackCount are history.</summary>
    public TerminalLine Line(int index) =>
        index < _scrollback.Count ? _scrollback[index] : _lines[index - _scrollback.Count];

    /// <summary>
    /// Row of the active screen only, main or alternate; row must lie in 0..Rows-1.
    /// </summary>
    public TerminalLine ScreenLine(int row) => _lines[row];

    /// <summary>The visible screen joined with newlines, trailing empty rows
    /// stripped.</summary>
    public string ScreenText()
    {
        // Each row is taken whole with an open end; trailing empty rows become trailing newlines
        // that TrimEnd removes. Example: rows "a", "", "" join to "a\n\n" and return "a".
        var lines = _lines.Select(l => l.Text(0, int.MaxValue)).ToArray();
        return string.Join('\n', lines).TrimEnd('\n');
    }

    /// <summary>Bumped on every change that should trigger a redraw, so a UI
    /// polling a few times a second does not have to compare whole screens.</summary>
    public long Version { get; private set; }

    // MARK: Feeding

    public void Feed(string text) => Feed(Encoding.UTF8.GetBytes(text));

    /// <summary>Bytes are decoded as UTF-8; C1 controls (U+0080 to U+009F)
    /// are ignored rather than interpreted.</summary>
    public void Feed(ReadOnlySpan<byte> data)
    {
        // Empty input returns before Version is bumped.
        if (data.Length == 0) return;

        // Decode UTF-8 incrementally and carry partial sequences across
        // calls; tunnel bytes arrive in arbitrary chunks.
        if (_chars.Length < data.Length + 2) _chars = new char[data.Length + 2];
        // flush: false keeps a trailing partial sequence inside the decoder; the buffer is sized
        // to the input plus two chars of headroom for bytes carried over from the previous call.
        int count = _utf8.GetChars(data, _chars, flush: false);
        for (int i = 0; i < count; i++)
        {
            char c = _chars[i];
            int rune;
            // A high surrogate is held until its low half arrives, possibly in the next Feed call;
            // a low surrogate with nothing pending is dropped.
            if (char.IsHighSurrogate(c)) { _highSurrogate = c; continue; }
            if (char.IsLowSurrogate(c))
            {
                if (_highSurrogate == 0) continue;
                rune = char.ConvertToUtf32(_highSurrogate, c);
            }
            else rune = c;
            // Any non-surrogate char also discards a pending high surrogate.
            _highSurrogate = default;
            Process(rune);
        }
        // One bump per Feed call, however many code points it held.
        Version++;
    }
    /// <summary>
    /// Pending high surrogate, zero when none.
    /// </summary>
    private char _highSurrogate;

    /// <summary>
    /// String states consume every code point themselves and return early. After them, C0 controls,
    /// DEL and C1 controls behave the same in the ground, escape and CSI states. Only then does the
    /// state-specific byte handling run.
    /// </summary>
    private void Process(int c)
    {
        switch (_state)
        {
            case State.Osc:
                // BEL terminates OSC as well as ST does; CAN (0x18) and SUB (0x1A) abort it
                // without applying it.
                if (c == 7) { FinishOsc(); _state = State.Ground; }
                else if (c == 0x1B) _state = State.OscEscape;
                else if (c is 0x18 or 0x1A) _state = State.Ground;
                else { if (_osc.Length < 4096) _osc.Append(char.ConvertFromUtf32(c)); }
                return;
            case State.OscEscape:
                // ST (ESC \) ends the string; any other escape abandons it
                // and is handled as an escape sequence.
                if (c == '\\') FinishOsc();
                _state = c == '\\' ? State.Ground : State.Escape;
                // Re-running the byte in the Escape state lets, for instance, ESC [ start a CSI
                // right after an abandoned OSC.
                if (_state == State.Escape) { _intermediate = default; Process(c); }
                return;
            // DCS, SOS, PM and APC payloads are discarded until ST or CAN/SUB.
            case State.Ignore:
                if (c == 0x1B) _state = State.IgnoreEscape;
                else if (c is 0x18 or 0x1A) _state = State.Ground;
                return;
            case State.IgnoreEscape:
                // Only ESC \ ends the ignored string; any other byte after ESC goes back to
                // skipping.
                _state = c == '\\' ? State.Ground : State.Ignore;
                return;
        }

        // Controls are honoured in every state that can see them.
        if (c < 0x20) { Control(c); return; }
        if (c == 0x7F) return; // DEL

        // C1 controls are ignored.
        if (c is >= 0x80 and < 0xA0) return;

        switch (_state)
        {
            case State.Ground:
                Print(c);
                break;
            case State.Escape:
                // ESC followed by 0x20–0x2F collects an intermediate; further intermediates
                // replace it, and the next byte dispatches.
                if (c is >= 0x20 and <= 0x2F) { _intermediate = (char)c; _state = State.EscapeIntermediate; }
                else EscapeDispatch(c);
                break;
            case State.EscapeIntermediate:
                if (c is >= 0x20 and <= 0x2F) _intermediate = (char)c;
                else EscapeDispatch(c);
                break;
            case State.Csi:
                CsiByte(c);
                break;
            case State.CsiIgnore:
                // A malformed CSI is dropped up to and including its final byte.
                if (c is >= 0x40 and <= 0x7E) _state = State.Ground;
                break;
        }
    }

    /// <summary>
    /// CAN and SUB cancel any sequence in progress, and ESC starts a new one even in the middle of
    /// another.
    /// </summary>
    private void Control(int c)
    {
        switch (c)
        {
            case 0x07: Bell?.Invoke(); break;
            case 0x08: BackSpace(); break;
            case 0x09: Tab(1); break;
            // LF, VT and FF all act as a line feed; in new-line mode they also return the cursor
            // to column 0.
            case 0x0A or 0x0B or 0x0C:
                LineFeed();
                if (NewLineMode) _x = 0;
                break;
            case 0x0D: _x = 0; _wrapPending = false; break;
            // SO and SI choose which of G0 and G1 Print maps through.
            case 0x0E: _useG1 = true; break;
            case 0x0F: _useG1 = false; break;
            case 0x18 or 0x1A: _state = State.Ground; break;
            case 0x1B: _state = State.Escape; _intermediate = default; break;
            // NUL and everything else: ignored.
        }
    }

    /// <summary>
    /// Runs on the final byte of an ESC sequence. The state returns to ground first, so the cases
    /// that begin a CSI, OSC or ignored string overwrite it.
    /// </summary>
    private void EscapeDispatch(int c)
    {
        _state = State.Ground;
        if (_intermediate != default)
        {
            switch (_intermediate)
            {
                // ESC ( 0 selects line drawing for G0; any other final byte selects plain text.
                case '(': _g0Lines = c == '0'; break;
                case ')': _g1Lines = c == '0'; break;
                // ESC # 8 fills the screen with E.
                case '#': if (c == '8') AlignmentTest(); break;
            }
            _intermediate = default;
            return;
        }
        switch (c)
        {
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': LineFeed(); break;
            case 'E': _x = 0; LineFeed(); break;
            case 'M': ReverseIndex(); break;
            // Sets a tab stop at the cursor column.
            case 'H': _tabs[_x] = true; break;
            case '=': ApplicationKeypad = true; break;
            case '>': ApplicationKeypad = false; break;
            case '[':
                // Resets all CSI collection state so nothing carries over from the previous
                // sequence.
                _state = State.Csi; _params.Clear(); _subParams.Clear(); _current = -1;
                _currentIsSub = false; _anyParam = false; _private = default; _intermediate = default;
                break;
            case ']':
                _state = State.Osc; _osc.Clear();
                break;
            // DCS, SOS, PM and APC.
            case 'P' or 'X' or '^' or '_':
                _state = State.Ignore;
                break;
            case 'c':
                // Full reset.
                Reset();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Only OSC 0 and 2 are acted on: the text after the first ';' becomes Title. Example:
    /// "2;build" sets Title to "build"; an OSC with any other number is discarded.
    /// </summary>
    private void FinishOsc()
    {
        string s = _osc.ToString();
        int split = s.IndexOf(';');
        if (split > 0 && s[..split] is "0" or "2") Title = s[(split + 1)..];
        _osc.Clear();
    }

    /// <summary>
    /// Digits build _current, ';' and ':' push it, 0x3C–0x3F set the private marker, 0x20–0x2F set
    /// an intermediate, and 0x40–0x7E ends the sequence.
    /// </summary>
    private void CsiByte(int c)
    {
        if (c is >= '0' and <= '9')
        {
            // Saturating at 65535 keeps long digit runs from overflowing. Example: "12" gives
            // 0*10+1=1, then 1*10+2=12.
            _current = Math.Min(65535, (_current < 0 ? 0 : _current) * 10 + (c - '0'));
            _anyParam = true;
        }
        else if (c == ';' || c == ':')
        {
            PushParam();
            // The separator before a value decides whether that value is a sub-parameter, so "4:3"
            // flags the 3 but not the 4.
            _currentIsSub = c == ':';
            _anyParam = true;
        }
        else if (c is >= 0x3C and <= 0x3F)
        {
            // Private markers are only legal before parameters.
            if (_anyParam || _private != 0) _state = State.CsiIgnore;
            else _private = (char)c;
        }
        else if (c is >= 0x20 and <= 0x2F)
        {
            // Only the last intermediate is kept.
            _intermediate = (char)c;
        }
        else if (c is >= 0x40 and <= 0x7E)
        {
            // Pushes the pending value even when empty (-1), so "1;" yields two parameters; a bare
            // final byte yields none.
            if (_anyParam) PushParam();
            _state = State.Ground;
            CsiDispatch((char)c);
        }
        else
        {
            // Any other byte in this position invalidates the sequence.
            _state = State.CsiIgnore;
        }
    }

    private void PushParam()
    {
        // At most 32 parameters are kept; later ones are still parsed but discarded, bounding
        // memory.
        if (_params.Count < 32) { _params.Add(_current); _subParams.Add(_currentIsSub); }
        _current = -1;
        _currentIsSub = false;
    }

    /// <summary>
    /// Returns parameter i, or fallback when it is absent, omitted or zero, so CSI 0 A moves one
    /// row, just as CSI A does.
    /// </summary>
    private int P(int i, int fallback = 1) => i < _params.Count && _params[i] > 0 ? _params[i] : fallback;
    /// <summary>Like P, but with a default of zero.</summary>
    private int P0(int i) => i < _params.Count && _params[i] > 0 ? _params[i] : 0;

    /// <summary>
    /// Routes a completed CSI by intermediate first, then private marker, then final byte;
    /// unrecognised combinations are ignored.
    /// </summary>
    private void CsiDispatch(char final)
    {
        if (_intermediate == ' ')
        {
            // CSI n SP q stores the cursor shape number.
            if (final == 'q') CursorShape = P0(0);
            return;
        }
        if (_intermediate == '!')
        {
            // CSI ! p is the soft reset.
            if (final == 'p') SoftReset();
            return;
        }
        // Any other intermediate makes the sequence unsupported.
        if (_intermediate != default) return;

        if (_private == '?')
        {
            switch (final)
            {
                // With no parameters the loop still runs once and passes 0, which PrivateMode
                // ignores.
                case 'h': for (int i = 0; i < Math.Max(1, _params.Count); i++) PrivateMode(P0(i), true); break;
                case 'l': for (int i = 0; i < Math.Max(1, _params.Count); i++) PrivateMode(P0(i), false); break;
                // Extended cursor position report; CursorRow makes the row relative to the top
                // margin in origin mode.
                case 'n' when P0(0) == 6:
                    Answer($"\e[?{CursorRow() + 1};{_x + 1}R");
                    break;
            }
            return;
        }
        if (_private == '>')
        {
            // Secondary device attributes reply.
            if (final == 'c') Answer("\e[>0;10;1c");
            return;
        }
        // Other private markers such as '<' and '=' are ignored.
        if (_private != default) return;

        switch (final)
        {
            case '@': InsertCells(P(0)); break;
            case 'A': CursorUp(P(0)); break;
            case 'B': CursorDown(P(0)); break;
            case 'C': CursorForward(P(0)); break;
            case 'D': CursorBack(P(0)); break;
            case 'E': CursorDown(P(0)); _x = 0; break;
            case 'F': CursorUp(P(0)); _x = 0; break;
            // Parameters are 1-based, so subtracting one gives the zero-based column, and P's
            // default of 1 gives column 0.
            case 'G' or '`': SetX(P(0) - 1); break;
            // Row, then column. Example: CSI 5;10 H puts the cursor at _y 4 and _x 9, offset by
            // _top when origin mode is on.
            case 'H' or 'f': MoveTo(P(0) - 1, P(1) - 1); break;
            case 'I': Tab(P(0)); break;
            case 'J': EraseDisplay(P0(0)); break;
            case 'K': EraseLine(P0(0)); break;
            case 'L': InsertLines(P(0)); break;
            case 'M': DeleteLines(P(0)); break;
            case 'P': DeleteCells(P(0)); break;
            case 'S': ScrollUp(_top, _bottom, P(0)); break;
            // SD with more than one parameter is the mouse-tracking form and is ignored.
            case 'T' when _params.Count <= 1: ScrollDown(_top, _bottom, P(0)); break;
            case 'X': EraseCells(P(0)); break;
            case 'Z': BackTab(P(0)); break;
            case 'a': CursorForward(P(0)); break;
            // The repeat count is capped at one screen's worth of cells, so a huge count cannot
            // loop for long.
            case 'b': int n = Math.Min(P(0), Columns * Rows); for (int i = 0; i < n; i++) Print(_lastRune); break;
            // Primary device attributes reply.
            case 'c' when P0(0) == 0: Answer("\e[?1;2c"); break;
            // Moves to a row only; the column is unchanged.
            case 'd': MoveTo(P(0) - 1, _x); break;
            case 'e': CursorDown(P(0)); break;
            // 0 clears the stop at the cursor, 3 clears every stop.
            case 'g':
                if (P0(0) == 0) _tabs[_x] = false;
                else if (P0(0) == 3) Array.Clear(_tabs);
                break;
            // Unlike the private form, an empty parameter list sets nothing here.
            case 'h': for (int i = 0; i < _params.Count; i++) Mode(P0(i), true); break;
            case 'l': for (int i = 0; i < _params.Count; i++) Mode(P0(i), false); break;
            case 'm': SelectGraphicRendition(); break;
            case 'n':
                if (P0(0) == 5) Answer("\e[0n");
                else if (P0(0) == 6) Answer($"\e[{CursorRow() + 1};{_x + 1}R");
                break;
            // The bottom defaults to the last row. Example: CSI 2;20 r on 24 rows sets _top 1 and
            // _bottom 19.
            case 'r': SetMargins(P(0) - 1, P(1, Rows) - 1); break;
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
            default: break;
        }
    }

    /// <summary>
    /// The reported row is relative to the top margin in origin mode.
    /// </summary>
    private int CursorRow() => OriginMode ? _y - _top : _y;
    /// <summary>
    /// Replies are ASCII; nothing goes out unless a Reply handler is attached.
    /// </summary>
    private void Answer(string text) => Reply?.Invoke(Encoding.ASCII.GetBytes(text));

    /// <summary>
    /// 4 is insert mode and 20 is new-line mode; other numbers are ignored.
    /// </summary>
    private void Mode(int mode, bool on)
    {
        switch (mode)
        {
            case 4: InsertMode = on; break;
            case 20: NewLineMode = on; break;
        }
    }

    /// <summary>
    /// DEC private modes; unknown numbers are ignored.
    /// </summary>
    private void PrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: ApplicationCursorKeys = on; break;
            case 5: ReverseVideo = on; break;
            // Toggling origin mode homes the cursor, to the top margin when it is turned on.
            case 6: OriginMode = on; MoveTo(0, 0); break;
            case 7: AutoWrap = on; if (!on) _wrapPending = false; break;
            case 25: CursorVisible = on; break;
            // Only the last enabled mouse mode is remembered; turning any of them off sets 0.
            case 9 or 1000 or 1001 or 1002 or 1003: MouseTracking = on ? mode : 0; break;
            case 47: if (on) EnterAlternate(false); else LeaveAlternate(); break;
            case 1047:
                if (on) EnterAlternate(false);
                else { if (AlternateScreen) ClearAll(); LeaveAlternate(); }
                break;
            case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
            // Entering saves the cursor on the main screen, then switches to a cleared alternate
            // screen. Leaving restores from the main screen's save, because RestoreCursor runs
            // after _lines is back on _main.
            case 1049:
                if (on)
                {
                    if (!AlternateScreen) { SaveCursor(); EnterAlternate(true); }
                }
                else if (AlternateScreen) { LeaveAlternate(); RestoreCursor(); }
                break;
            case 2004: BracketedPaste = on; break;
            // Accepted without effect.
            case 2 or 3 or 4 or 8: break;
        }
    }

    /// <summary>
    /// Applies each parameter in order, so "1;31" sets bold, then red. An empty list resets, and an
    /// omitted entry (-1) clamps to 0, which also resets.
    /// </summary>
    private void SelectGraphicRendition()
    {
        if (_params.Count == 0) { ResetStyle(); return; }

        for (int i = 0; i < _params.Count; i++)
        {
            // A sub-parameter no attribute took, such as the style in 4:3, is no attribute itself.
            if (_subParams[i]) continue;
            int p = Math.Max(0, _params[i]);
            switch (p)
            {
                case 0: ResetStyle(); break;
                case 1: _style |= CellStyle.Bold; break;
                case 2: _style |= CellStyle.Dim; break;
                case 3: _style |= CellStyle.Italic; break;
                // 4:0 is no underline; any other style (4:3 curly) is drawn as the one underline.
                case 4 when i + 1 < _params.Count && _subParams[i + 1] && _params[i + 1] == 0: _style &= ~CellStyle.Underline; break;
                case 4: _style |= CellStyle.Underline; break;
                case 5 or 6: break; // blink
                case 7: _style |= CellStyle.Inverse; break;
                case 8: _style |= CellStyle.Hidden; break;
                case 9: _style |= CellStyle.Strike; break;
                case 21: _style |= CellStyle.Underline; break;
                case 22: _style &= ~(CellStyle.Bold | CellStyle.Dim); break;
                case 23: _style &= ~CellStyle.Italic; break;
                case 24: _style &= ~CellStyle.Underline; break;
                case 27: _style &= ~CellStyle.Inverse; break;
                case 28: _style &= ~CellStyle.Hidden; break;
                case 29: _style &= ~CellStyle.Strike; break;
                // Example: 31 sets _foreground to 1, and 91 sets it to 9.
                case >= 30 and <= 37: _foreground = p - 30; break;
                // ExtendedColor advances i past the colour's own parameters.
                case 38: _foreground = ExtendedColor(ref i, _foreground); break;
                case 39: _foreground = -1; break;
                case >= 40 and <= 47: _background = p - 40; break;
                case 48: _background = ExtendedColor(ref i, _background); break;
                case 49: _background = -1; break;
                case >= 90 and <= 97: _foreground = p - 90 + 8; break;
                case >= 100 and <= 107: _background = p - 100 + 8; break;
            }
        }
    }

    /// <summary>Extended colour, both the colon forms (38:5:n, 38:2:cs:r:g:b) and
    /// the legacy comma forms (38;5;n, 38;2;r;g;b).</summary>
    private int ExtendedColor(ref int i, int unchanged)
    {
        // The colon form consumes every following sub-parameter, however many there are. Example:
        // 38:5:208 gives parts [5, 208] and returns 208.
        if (i + 1 < _params.Count && _subParams[i + 1])
        {
            var parts = new List<int>();
            while (i + 1 < _params.Count && _subParams[i + 1]) parts.Add(_params[++i]);
            if (parts.Count >= 2 && parts[0] == 5) return Math.Clamp(parts[1], 0, 255);
            // 38:2:cs:r:g:b — the colour-space identifier sits before the triple.
            if (parts.Count >= 5 && parts[0] == 2)
                return TerminalColors.Rgb(Math.Max(0, parts[2]), Math.Max(0, parts[3]), Math.Max(0, parts[4]));
            // Four parts means the colour space was left out, as in 38:2:10:20:30.
            if (parts.Count == 4 && parts[0] == 2)
                return TerminalColors.Rgb(Math.Max(0, parts[1]), Math.Max(0, parts[2]), Math.Max(0, parts[3]));
            return unchanged;
        }
        // The legacy form takes two more parameters. Example: 38;5;300 clamps to 255 and moves i
        // on by two.
        if (i + 2 < _params.Count && _params[i + 1] == 5)
        {
            int v = Math.Clamp(_params[i + 2], 0, 255); i += 2; return v;
        }
        // 38;2;r;g;b takes four more parameters; an omitted component (-1) becomes 0.
        if (i + 4 < _params.Count && _params[i + 1] == 2)
        {
            int v = TerminalColors.Rgb(Math.Max(0, _params[i + 2]), Math.Max(0, _params[i + 3]), Math.Max(0, _params[i + 4]));
            i += 4; return v;
        }
        // Example: 38;5 alone has no index, so the SGR loop ends here.
        i = _params.Count; // malformed; discard the rest
        return unchanged;
    }

    private void ResetStyle() { _foreground = _background = -1; _style = CellStyle.None; }

    // MARK: Printing

    private void Print(int rune)
    {
        // With the line-drawing set active, 0x5F–0x7E map through LineDrawing at index rune -
        // 0x5F, so 0x5F uses the first of its 32 entries and 0x7E the last.
        if (rune < 0x80 && (_useG1 ? _g1Lines : _g0Lines) && rune is >= 0x5F and <= 0x7E)
            rune = LineDrawing[rune - 0x5F];

        int width = CharacterWidth(rune);
        // Zero-width code points are dropped, not combined onto the previous cell.
        if (width == 0) return;
        _lastRune = rune;

        // The deferred wrap happens only now, when a glyph actually needs the next row; the row is
        // marked Wrapped so Text joins it to the next without a newline.
        if (_wrapPending)
        {
            if (AutoWrap) { _lines[_y].Wrapped = true; _x = 0; LineFeed(); }
            _wrapPending = false;
        }

        if (width == 2 && _x == Columns - 1)
        {
            // A wide glyph never splits; wrap first.
            if (AutoWrap)
            {
                // The last column is blanked so no stale glyph is left beside the moved wide
                // glyph.
                _lines[_y].Cells[_x] = Cell.Blank(_background);
                _lines[_y].Wrapped = true;
                _x = 0;
                LineFeed();
            }
            else return;
        }

        // In insert mode the rest of the row shifts right by the glyph's width first.
        if (InsertMode) InsertCells(width);

        var cells = _lines[_y].Cells;
        // Overwriting half of a wide glyph blanks its other half.
        if (cells[_x].Width == 0 && _x > 0) cells[_x - 1] = Cell.Blank(cells[_x - 1].Background);
        if (cells[_x].Width == 2 && _x + 1 < Columns && width == 1) cells[_x + 1] = Cell.Blank(cells[_x + 1].Background);

        // Cells store the pen at print time, so later SGR changes do not recolour them.
        cells[_x] = new Cell { Rune = rune, Foreground = _foreground, Background = _background, Style = _style, Width = (byte)width };
        if (width == 2)
        {
            // When a wide glyph overwrites the first half of another wide glyph, the orphaned
            // second half two cells on is blanked.
            if (_x + 2 < Columns && cells[_x + 1].Width == 2) cells[_x + 2] = Cell.Blank(cells[_x + 2].Background);
            // The right half of a wide glyph is a Width 0 placeholder with rune 0; the overwrite
            // checks above and WordAt rely on that.
            cells[_x + 1] = new Cell { Rune = 0, Foreground = _foreground, Background = _background, Style = _style, Width = 0 };
        }

        // Example: with 80 columns, _x 79 and width 1, _x stays 79 and a wrap becomes pending
        // instead of moving past the edge.
        if (_x + width >= Columns)
        {
            _x = Columns - 1;
            _wrapPending = AutoWrap;
        }
        else _x += width;
    }

    /// <summary>
    /// Erased and inserted cells take the current background colour.
    /// </summary>
    private Cell Blank() => Cell.Blank(_background);

    // MARK: Cursor

    private void BackSpace()
    {
        // After a glyph in the last column, backspace only cancels the pending wrap and leaves the
        // cursor on that column.
        if (_wrapPending) { _wrapPending = false; return; }
        if (_x > 0) _x--;
    }

    /// <summary>
    /// Each step moves at least one column, then on to the next stop or the last column. Example:
    /// from column 3 with default stops, one tab reaches column 8.
    /// </summary>
    private void Tab(int count)
    {
        _wrapPending = false;
        for (int i = 0; i < count && _x < Columns - 1; i++)
        {
            do _x++; while (_x < Columns - 1 && !_tabs[_x]);
        }
    }

    /// <summary>
    /// Mirror of Tab, stopping at column 0.
    /// </summary>
    private void BackTab(int count)
    {
        _wrapPending = false;
        for (int i = 0; i < count && _x > 0; i++)
        {
            do _x--; while (_x > 0 && !_tabs[_x]);
        }
    }

    /// <summary>
    /// At the bottom margin the region scrolls; below the margin the cursor moves down until the
    /// last row, where it stays without scrolling.
    /// </summary>
    private void LineFeed()
    {
        _wrapPending = false;
        // Only line feeds pass keepInScrollback, so CSI S and deleted lines never feed history.
        if (_y == _bottom) ScrollUp(_top, _bottom, 1, keepInScrollback: true);
        else if (_y < Rows - 1) _y++;
    }

    /// <summary>
    /// Reverse of LineFeed: at the top margin the region scrolls down.
    /// </summary>
    private void ReverseIndex()
    {
        _wrapPending = false;
        if (_y == _top) ScrollDown(_top, _bottom, 1);
        else if (_y > 0) _y--;
    }

    /// <summary>
    /// Shifts rows top..bottom up by count and fills the bottom with fresh lines in the current
    /// background. Example: top 0, bottom 23 and count 2 move rows 2–23 to 0–21 and create new rows
    /// 22–23.
    /// </summary>
    private void ScrollUp(int top, int bottom, int count, bool keepInScrollback = false)
    {
        count = Math.Min(count, bottom - top + 1);
        if (count <= 0) return;
        // History is kept only when the region starts at row 0 on the main screen.
        bool saving = keepInScrollback && top == 0 && !AlternateScreen;
        for (int i = 0; i < count; i++)
            if (saving) AddScrollback(_lines[top + i]);
        Array.Copy(_lines, top + count, _lines, top, bottom - top + 1 - count);
        for (int y = bottom - count + 1; y <= bottom; y++) _lines[y] = new TerminalLine(Columns, _background);
    }

    /// <summary>
    /// Shifts rows down and puts fresh lines at the top; rows pushed past bottom are dropped.
    /// </summary>
    private void ScrollDown(int top, int bottom, int count)
    {
        count = Math.Min(count, bottom - top + 1);
        if (count <= 0) return;
        Array.Copy(_lines, top, _lines, top + count, bottom - top + 1 - count);
        for (int y = top; y < top + count; y++) _lines[y] = new TerminalLine(Columns, _background);
    }

    /// <summary>
    /// Example: when the 5201st line arrives, the oldest 201 are removed, leaving 5000.
    /// </summary>
    private void AddScrollback(TerminalLine line)
    {
        _scrollback.Add(line);
        LinesScrolledOff++;
        if (_scrollback.Count > MaxScrollback + 200)
            _scrollback.RemoveRange(0, _scrollback.Count - MaxScrollback);
    }

    /// <summary>Total lines ever pushed into scrollback on the main screen.</summary>
    public long LinesScrolledOff { get; private set; }

    /// <summary>
    /// Clamps to the screen; any explicit column move cancels a pending wrap.
    /// </summary>
    private void SetX(int x) { _x = Math.Clamp(x, 0, Columns - 1); _wrapPending = false; }

    private void MoveTo(int row, int column)
    {
        // In origin mode rows count from the top margin and stay inside the scroll region.
        if (OriginMode) _y = Math.Clamp(row + _top, _top, _bottom);
        else _y = Math.Clamp(row, 0, Rows - 1);
        SetX(column);
    }

    /// <summary>
    /// A cursor at or below the top margin stops at the margin; one above it stops at row 0.
    /// </summary>
    private void CursorUp(int n)
    {
        int limit = _y >= _top ? _top : 0;
        _y = Math.Max(limit, _y - n);
        _wrapPending = false;
    }

    /// <summary>
    /// A cursor at or above the bottom margin stops at the margin; one below it stops at the last
    /// row.
    /// </summary>
    private void CursorDown(int n)
    {
        int limit = _y <= _bottom ? _bottom : Rows - 1;
        _y = Math.Min(limit, _y + n);
        _wrapPending = false;
    }

    private void CursorForward(int n) => SetX(_x + n);
    private void CursorBack(int n)
    {
        // With a wrap pending the cursor is effectively one column further right, so cancelling
        // the wrap uses up one of the steps.
        if (_wrapPending) { _wrapPending = false; n -= 1; }
        SetX(_x - Math.Max(0, n));
    }

    /// <summary>
    /// Rejects a region starting off-screen or not at least two rows tall; an accepted region homes
    /// the cursor.
    /// </summary>
    private void SetMargins(int top, int bottom)
    {
        bottom = Math.Min(bottom, Rows - 1);
        if (top < 0 || top >= bottom) return;
        _top = top; _bottom = bottom;
        MoveTo(0, 0);
    }

    /// <summary>
    /// Saves into the slot for the screen currently shown.
    /// </summary>
    private void SaveCursor()
    {
        var saved = new Saved
        {
            X = _x, Y = _y, Foreground = _foreground, Background = _background, Style = _style,
            Origin = OriginMode, G0Lines = _g0Lines, G1Lines = _g1Lines, UseG1 = _useG1,
            WrapPending = _wrapPending, Set = true
        };
        if (AlternateScreen) _savedAlternate = saved; else _savedMain = saved;
    }

    private void RestoreCursor()
    {
        var saved = AlternateScreen ? _savedAlternate : _savedMain;
        if (!saved.Set)
        {
            // With nothing saved, the cursor goes home and the pen resets.
            _x = 0; _y = 0; ResetStyle(); OriginMode = false; _wrapPending = false;
            return;
        }
        // Clamped in case the screen shrank since the save.
        _x = Math.Clamp(saved.X, 0, Columns - 1);
        _y = Math.Clamp(saved.Y, 0, Rows - 1);
        _foreground = saved.Foreground; _background = saved.Background; _style = saved.Style;
        OriginMode = saved.Origin; _g0Lines = saved.G0Lines; _g1Lines = saved.G1Lines; _useG1 = saved.UseG1;
        // A saved pending wrap is restored only if the cursor is still on the last column.
        _wrapPending = saved.WrapPending && _x == Columns - 1;
    }

    // MARK: Erasing

    private void EraseDisplay(int mode)
    {
        _wrapPending = false;
        // 0 erases from the cursor to the end, 1 from the start through the cursor, 2 the whole
        // screen and 3 only the scrollback; erased cells take the current background.
        switch (mode)
        {
            case 0: EraseLine(0); for (int y = _y + 1; y < Rows; y++) ClearLine(y); break;
            case 1: EraseLine(1); for (int y = 0; y < _y; y++) ClearLine(y); break;
            case 2: for (int y = 0; y < Rows; y++) ClearLine(y); break;
            case 3: _scrollback.Clear(); break;
        }
    }

    /// <summary>
    /// Clearing also breaks any wrap join to the next row.
    /// </summary>
    private void ClearLine(int y) { _lines[y].Fill(0, Columns, _background); _lines[y].Wrapped = false; }

    /// <summary>
    /// Used by reset and alternate-screen clears; these lines get the default background.
    /// </summary>
    private void ClearAll() { for (int y = 0; y < Rows; y++) _lines[y] = new TerminalLine(Columns); }

    private void EraseLine(int mode)
    {
        var line = _lines[_y];
        switch (mode)
        {
            // Erasing to the end of the row ends any wrap continuation; erasing to its start keeps
            // it.
            case 0: line.Fill(_x, Columns, _background); line.Wrapped = false; break;
            case 1: line.Fill(0, _x + 1, _background); break;
            case 2: line.Fill(0, Columns, _background); line.Wrapped = false; break;
        }
    }

    private void EraseCells(int count)
    {
        // Blanks count cells from the cursor without moving anything.
        _lines[_y].Fill(_x, _x + count, _background);
        _wrapPending = false;
    }

    /// <summary>
    /// Cells pushed past the last column are lost. Example: with 10 columns, _x 7 and count 5,
    /// count is cut to 3, no cells are copied and 7–9 are blanked.
    /// </summary>
    private void InsertCells(int count)
    {
        var cells = _lines[_y].Cells;
        count = Math.Min(count, Columns - _x);
        Array.Copy(cells, _x, cells, _x + count, Columns - _x - count);
        for (int x = _x; x < _x + count; x++) cells[x] = Blank();
        _wrapPending = false;
    }

    /// <summary>
    /// Shifts cells left from the cursor and blanks the freed cells at the end of the row.
    /// </summary>
    private void DeleteCells(int count)
    {
        var cells = _lines[_y].Cells;
        count = Math.Min(count, Columns - _x);
        Array.Copy(cells, _x + count, cells, _x, Columns - _x - count);
        for (int x = Columns - count; x < Columns; x++) cells[x] = Blank();
        _wrapPending = false;
    }

    /// <summary>
    /// Acts only with the cursor inside the scroll region, scrolling from the cursor row down to
    /// the bottom margin.
    /// </summary>
    private void InsertLines(int count)
    {
        if (_y < _top || _y > _bottom) return;
        ScrollDown(_y, _bottom, count);
        _x = 0; _wrapPending = false;
    }

    /// <summary>
    /// The deleted rows do not go into scrollback.
    /// </summary>
    private void DeleteLines(int count)
    {
        if (_y < _top || _y > _bottom) return;
        ScrollUp(_y, _bottom, count);
        _x = 0; _wrapPending = false;
    }

    /// <summary>
    /// Also resets the margins and homes the cursor.
    /// </summary>
    private void AlignmentTest()
    {
        for (int y = 0; y < Rows; y++)
        {
            var cells = _lines[y].Cells;
            for (int x = 0; x < Columns; x++)
                cells[x] = new Cell { Rune = 'E', Foreground = -1, Background = -1, Width = 1 };
        }
        _top = 0; _bottom = Rows - 1; MoveTo(0, 0);
    }

    // MARK: Alternate screen and reset

    private void EnterAlternate(bool clear)
    {
        // Already on the alternate screen: clear only if asked.
        if (AlternateScreen) { if (clear) ClearAll(); return; }
        // The buffer is allocated on entry, since LeaveAlternate discards it.
        if (_alternate == null) _alternate = NewLines(Columns, Rows);
        if (clear) for (int y = 0; y < Rows; y++) _alternate[y] = new TerminalLine(Columns);
        _lines = _alternate;
        _wrapPending = false;
    }

    private void LeaveAlternate()
    {
        if (!AlternateScreen) return;
        // The main screen is not written while the alternate one is shown, so leaving shows it as
        // it was.
        _lines = _main;
        // Dropping the buffer means alternate content never survives leaving and re-entering.
        _alternate = null;
        _wrapPending = false;
    }

    /// <summary>
    /// Resets modes, margins, pen, character sets and both cursor saves, but keeps screen contents,
    /// cursor position and scrollback.
    /// </summary>
    private void SoftReset()
    {
        CursorVisible = true;
        OriginMode = false;
        AutoWrap = true;
        InsertMode = false;
        ApplicationCursorKeys = false;
        ApplicationKeypad = false;
        _top = 0; _bottom = Rows - 1;
        ResetStyle();
        _g0Lines = _g1Lines = _useG1 = false;
        _savedMain = default; _savedAlternate = default;
        _wrapPending = false;
    }

    /// <summary>
    /// Leaves the alternate screen first so that ClearAll empties the main screen; scrollback is
    /// kept.
    /// </summary>
    private void Reset()
    {
        LeaveAlternate();
        SoftReset();
        NewLineMode = false;
        BracketedPaste = false;
        ReverseVideo = false;
        MouseTracking = 0;
        CursorShape = 0;
        Title = "";
        _tabs = DefaultTabs(Columns);
        ClearAll();
        _x = 0; _y = 0;
    }

    private static TerminalLine[] NewLines(int columns, int rows)
    {
        var lines = new TerminalLine[rows];
        for (int y = 0; y < rows; y++) lines[y] = new TerminalLine(columns);
        return lines;
    }

    /// <summary>
    /// Default stops fall at columns 8, 16, 24 and so on; column 0 never has one.
    /// </summary>
    private static bool[] DefaultTabs(int columns)
    {
        var tabs = new bool[columns];
        for (int x = 8; x < columns; x += 8) tabs[x] = true;
        return tabs;
    }

    // MARK: Resizing

    /// <summary>Resizes every line to the new width and trims or pads each
    /// screen to the new height. Rows trimmed from the main screen go to
    /// scrollback; rows it gains are pulled back from scrollback first.</summary>
    public void Resize(int columns, int rows)
    {
        // Same floors as the constructor; an unchanged size returns without bumping Version.
        columns = Math.Max(2, columns);
        rows = Math.Max(1, rows);
        if (columns == Columns && rows == Rows) return;

        // History lines are resized too, so Line returns rows of the current width.
        foreach (var line in _scrollback) line.Resize(columns);

        bool onAlternate = AlternateScreen;
        // While the alternate screen is shown, the main screen's cursor row lives in its save, so
        // that row is tracked through the resize instead of _y.
        int mainCursorY = onAlternate ? Math.Clamp(_savedMain.Y, 0, Rows - 1) : _y;
        _main = ResizeLines(_main, columns, rows, ref mainCursorY, scrollback: true);
        if (_alternate != null)
        {
            // The live cursor belongs to the alternate screen here.
            int altCursorY = _y;
            _alternate = ResizeLines(_alternate, columns, rows, ref altCursorY, scrollback: false);
            if (onAlternate) _y = altCursorY;
        }
        if (onAlternate) _savedMain.Y = mainCursorY; else _y = mainCursorY;
        _lines = onAlternate ? _alternate! : _main;

        Columns = columns;
        Rows = rows;
        _x = Math.Min(_x, Columns - 1);
        _y = Math.Clamp(_y, 0, Rows - 1);
        // Margins reset to the full new height, and tab stops to their defaults.
        _top = 0; _bottom = Rows - 1;
        _tabs = DefaultTabs(Columns);
        _wrapPending = false;
        Version++;
    }

    /// <summary>Returns the resized rows, trimmed or padded to the new height,
    /// and moves cursorY along with the row it was on.</summary>
    private TerminalLine[] ResizeLines(TerminalLine[] lines, int columns, int rows, ref int cursorY, bool scrollback)
    {
        foreach (var line in lines) line.Resize(columns);

        // A list makes trimming and padding at either end straightforward.
        var rebuilt = lines.ToList();

        // Trim from the top into scrollback, or pad at the bottom, keeping
        // the cursor row visible.
        if (rows < rebuilt.Count)
        {
            // Example: going from 24 rows to 20 with the cursor on row 10 and three blank rows at
            // the bottom drops those three, then one row from the top into scrollback, moving the
            // cursor to row 9.
            int drop = rebuilt.Count - rows;
            // Prefer trimming from below the cursor if blank rows exist there.
            while (drop > 0 && rebuilt.Count - 1 > cursorY && rebuilt[rebuilt.Count - 1].IsEmpty)
                { rebuilt.RemoveAt(rebuilt.Count - 1); drop--; }
            for (int i = 0; i < drop; i++)
            {
                // Only the main screen's trimmed rows become history.
                if (scrollback) AddScrollback(rebuilt[0]);
                rebuilt.RemoveAt(0);
                // A row above the cursor is gone, so the cursor's row moves up.
                cursorY -= 1;
            }
        }
        else if (rows > rebuilt.Count)
        {
            // When growing, history lines come back at the top first, each pushing the cursor down
            // a row; the rest are blank lines at the bottom.
            int pull = rows - rebuilt.Count;
            while (pull > 0 && scrollback && _scrollback.Count > 0 && rebuilt.Count > 0)
                { rebuilt.Insert(0, _scrollback[_scrollback.Count - 1]); _scrollback.RemoveAt(_scrollback.Count - 1); pull--; cursorY += 1; }
            for (int i = 0; i < pull; i++) rebuilt.Add(new TerminalLine(columns));
        }

        cursorY = Math.Clamp(cursorY, 0, rows - 1);
        return rebuilt.ToArray();
    }

    // MARK: Selection text

    /// <summary>Text of an inclusive line range, columns clamped to each
    /// line's own width so selecting past the ragged end of a row is fine.
    /// Wrapped joins produce no newline; control text never appears.</summary>
    public string Text(int startLine, int startColumn, int endLine, int endColumn)
    {
        // Caller may pass a reversed range; normalise rather than return empty.
        if (endLine < startLine || (endLine == startLine && endColumn < startColumn))
        {
            (startLine, endLine) = (endLine, startLine);
            (startColumn, endColumn) = (endColumn, startColumn);
        }
        // Line indices are clamped to the combined range, so an out-of-range index selects the
        // nearest line.
        startLine = Math.Clamp(startLine, 0, LineCount - 1);
        endLine = Math.Clamp(endLine, 0, LineCount - 1);

        var builder = new System.Text.StringBuilder();
        for (int i = startLine; i <= endLine; i++)
        {
            var line = Line(i);
            int from = i == startLine ? startColumn : 0;
            int to = i == endLine ? endColumn : line.Length;
            builder.Append(line.Text(from, to));
            // Rows join with CRLF unless the row wrapped into the next and the selection ran to
            // its end. Example: a wrapped row selected from column 5 to its Length joins the next
            // row directly.
            if (i < endLine && (!line.Wrapped || to < line.Length)) builder.Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>Column range of the word under a cell: a double click should
    /// take a whole URL or path, but not the quotes or brackets around it.</summary>
    public (int Start, int End) WordAt(int lineIndex, int column)
    {
        // Addressed like Line, across history and screen.
        var cells = Line(lineIndex).Cells;
        column = Math.Clamp(column, 0, cells.Length - 1);
        // A cell that is not a word rune selects just itself.
        if (!IsWordRune(cells[column].Rune))
            return (column, column + 1);

        int start = column, end = column;
        while (start > 0 && (IsWordRune(cells[start - 1].Rune) || cells[start - 1].Width == 0)) start--;
        while (end + 1 < cells.Length && (IsWordRune(cells[end + 1].Rune) || cells[end + 1].Width == 0)) end++;
        return (start, end + 1);
    }

    /// <summary>
    /// Space, controls and the listed delimiters end a word; everything else, including '/', ':'
    /// and '.', belongs to it.
    /// </summary>
    private static bool IsWordRune(int rune) => rune > ' '
        && rune is not ('"' or '\'' or '(' or ')' or ',' or ';' or '<' or '>' or '[' or ']' or '`' or '{' or '|' or '}' or '│');

    // MARK: Width

    /// <summary>Terminal cell width for a code point: 0 for combining marks
    /// and format characters, 2 for East Asian wide and emoji, 1 otherwise.</summary>
    public static int CharacterWidth(int rune)
    {
        // Everything below U+0300 is one cell wide, which skips the range scans for most text.
        if (rune < 0x300) return 1;
        // ranges holds inclusive low/high pairs.
        static bool In(int r, params int[] ranges)
        {
            for (int i = 0; i < ranges.Length; i += 2)
                if (r >= ranges[i] && r <= ranges[i + 1]) return true;
            return false;
        }
        // Zero-width ranges are checked before wide ones, and a code point in neither list is one
        // cell wide.
        if (In(rune, 0x300, 0x36F, 0x483, 0x489, 0x591, 0x5BD, 0x610, 0x61A, 0x64B, 0x65F,
               0x200B, 0x200F, 0xFE00, 0xFE0F, 0xFE20, 0xFE2F,
               0x1AB0, 0x1AFF, 0x1DC0, 0x1DFF, 0x20D0, 0x20FF, 0xFEFF, 0xFEFF,
               0xE0100, 0xE01EF))
            return 0;
        if (In(rune, 0x1100, 0x115F, 0x2E80, 0x303E, 0x3041, 0x33FF, 0x3400, 0x4DBF,
               0x4E00, 0x9FFF, 0xA000, 0xA4CF, 0xAC00, 0xD7A3, 0xF900, 0xFAFF,
               0xFE30, 0xFE4F, 0xFF00, 0xFF60, 0xFFE0, 0xFFE6,
               0x1F300, 0x1F64F, 0x1F900, 0x1F9FF, 0x20000, 0x3FFFD))
            return 2;
        return 1;
    }

    // MARK: Line drawing (ACS)

    private static readonly int[] LineDrawing =
    {
        0x00A0, 0x25C6, 0x2592, 0x2409, 0x240C, 0x240D, 0x240A, 0x00B0, 0x00B1, 0x2424, 0x240B,
        0x2518, 0x2510, 0x250C, 0x2514, 0x253C, 0x23BA, 0x23BB, 0x2500, 0x23BC, 0x23BD, 0x251C,
        0x2524, 0x2534, 0x252C, 0x2502, 0x2264, 0x2265, 0x03C0, 0x2260, 0x00A3, 0x00B7
    };
}
