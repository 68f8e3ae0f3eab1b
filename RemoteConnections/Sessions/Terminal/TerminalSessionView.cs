using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using RemoteConnections.Foundation;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Sessions.Terminal;

// A session tab's contents: a terminal that talks straight to the server, with a scroll bar
// for the scrollback beside it.
sealed class TerminalSessionView : ISessionView, IDisposable, ITerminalPrompter
{
    private readonly ISessionTab _tab;
    private readonly Grid _root;
    private readonly ScrollBar _scroll;
    private readonly System.Windows.Threading.DispatcherTimer _resize;
    private ITerminalTransport? _transport;
    private Question? _question;
    private bool _connected, _ended, _closing, _used;
    private string _lastMessage = "";
    private bool _sharing;
    private UIElement? _bar;
    private TelnetSignIn _telnetSignIn = new();

    public TerminalSessionView(ISessionTab tab)
    {
        _tab = tab;
        Terminal = new TerminalView(Preferences.Shared.TerminalTextSize);
        _root = new Grid();
        _root.ColumnDefinitions.Add(new ColumnDefinition());
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A row above the terminal for the bar of typing into all.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(Terminal, 1);
        _root.Children.Add(Terminal);
        _scroll = new ScrollBar { Orientation = Orientation.Vertical, Minimum = 0 };
        Grid.SetColumn(_scroll, 1);
        Grid.SetRow(_scroll, 1);
        _root.Children.Add(_scroll);
        AutomationProperties.SetName(Terminal, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Terminal_Name, tab.Connection.Name));

        Terminal.Input += OnInput;
        // What the user typed on this terminal: while sharing it goes through Typed, else it lands here.
        Terminal.Typed += input =>
        {
            if (Typed is { } typed) typed(input);
            else Receive(input);
        };
        Terminal.Screen.Reply += bytes => { if (_connected) _transport?.Send(bytes); };
        _resize = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(150), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => SendSize(), _root.Dispatcher);
        // Created stopped, so the size is sent only after the grid has been still for 150 ms; each
        // size change restarts the wait, and a drag sends one resize, not many.
        _resize.Stop();
        Terminal.GridSizeChanged += (_, _) => { _resize.Stop(); _resize.Start(); };
        Terminal.ScrollChanged += ShowScroll;
        // The scroll bar counts up from the oldest line while ScrollBack counts lines back from
        // the bottom, so the value is flipped: with 500 lines of scrollback and the bar at 480,
        // ScrollBack is 20.
        _scroll.Scroll += (_, _) => Terminal.ScrollBack = (int)Math.Round(_scroll.Maximum - _scroll.Value);
        ShowScroll();
    }

    public TerminalView Terminal { get; }
    public FrameworkElement View => _root;
    internal ITerminalTransport? Transport => _transport;
    internal bool Asking => _question is not null;

    /// <summary>Called with what was typed on this terminal. When this is set the window is
    /// sharing: its own keys go through here, not straight down.</summary>
    internal Action<TerminalInput>? Typed { get; set; }

    /// <summary>Shows a bar above the terminal in place of the one before; null shows none.</summary>
    internal void ShowBar(UIElement? bar)
    {
        if (_bar is not null) _root.Children.Remove(_bar);
        _bar = bar;
        if (bar is null) return;
        Grid.SetColumnSpan(bar, 2);
        _root.Children.Add(bar);
    }

    /// <summary>Raised when <see cref="SharesInput"/> might have changed.</summary>
    internal Action? SharingChanged { get; set; }

    /// <summary>True when this terminal takes a key typed in another window: connected, not
    /// closing, and no question or Telnet sign-in in the way.</summary>
    internal bool SharesInput => !_closing && _connected && _question is null
        && (_tab.Connection.Type != ConnectionType.Telnet || !_telnetSignIn.Asking);

    /// <summary>Recompute, and tell whoever asked, when the value moved.</summary>
    private void NoteSharing()
    {
        if (SharesInput == _sharing) return;
        _sharing = SharesInput;
        SharingChanged?.Invoke();
    }

    /// <summary>A key for this terminal. With <paramref name="here"/> off it was typed in another
    /// window and lands only while this terminal shares input.</summary>
    internal void Receive(TerminalInput input, bool here = true)
    {
        if (_closing || (!here && !SharesInput)) return;
        Terminal.Receive(input);
    }

    /// <summary>Start this view's connection. With <paramref name="askPassword"/> when there is no
    /// usable saved password to send.</summary>
    public void Connect(bool askPassword)
    {
        CancelQuestion();
        _transport?.Dispose();
        _transport = null;
        _connected = _ended = false;
        _telnetSignIn = new TelnetSignIn();
        NoteSharing();
        // A second connection on the same screen first leaves the alternate screen, turns off
        // bracketed paste and soft-resets, so a program that died mid-session leaves no mode
        // behind.
        if (_used) Terminal.Feed("\x1b[?1049l\x1b[?2004l\x1b[!p\r\n");
        _used = true;
        var settings = _tab.Settings;
        var type = _tab.Connection.Type;
        var host = settings.Host.Trim();
        if (host.Length == 0) { Finish(SessionEnd.Failed, Strings.Editor_NoServer); return; }
        // Ports outside 1 to 65535, including the 0 of an unset port, fall back to the type's
        // default.
        int port = settings.Port is > 0 and < 65536 ? settings.Port : ConnectionTypes.DefaultPort(type);

        // A route that cannot be used stops here, before anything goes over the network.
        var route = JumpRoutes.For(_tab.Connection, settings);
        if (route.Problem.HasValue) { Finish(SessionEnd.Failed, JumpTexts.Problem(route)); return; }

        string user = settings.User;
        string? password = null;
        if (askPassword && type == ConnectionType.Ssh)
        {
            var signIn = SignIns.Ask(_tab.Owner, _tab.Connection, settings, settings.User, Strings.SignIn_Refused);
            // Refusing the password dialog ends the session without writing anything to the
            // screen, and the message of the previous end is passed on.
            if (signIn is null) { _ended = true; _tab.Ended(SessionEnd.Refused, _lastMessage); return; }
            user = signIn.User; password = signIn.Password;
        }

        Dim(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Session_Connecting, port == ConnectionTypes.DefaultPort(type) ? host : $"{host}:{port}"));
        var transport = TransportFactory(type);
        _transport = transport;
        // Everything the transport says is applied on the UI thread, and ignored once another
        // transport replaces it (a session can reconnect while the old one is closing).
        transport.Output += data => OnUi(() =>
        {
            // A late event from a transport that was replaced on reconnect must not write into the
            // new session.
            if (_transport != transport) return;
            Terminal.Feed(data);
            // Telnet's sign-in is followed from what is printed and the line the cursor is on.
            if (type == ConnectionType.Telnet)
            {
                var buffer = Terminal.Screen;
                // The sign-in tracker gets the absolute line number (lines scrolled off plus
                // cursor row), so the same prompt line is recognised even after the screen
                // scrolls.
                _telnetSignIn.Printed(Encoding.UTF8.GetString(data), buffer.LinesScrolledOff + buffer.CursorY,
                    buffer.ScreenLine(buffer.CursorY).Text(0, buffer.CursorX));
            }
            NoteSharing();
        });
        transport.Connected += () => OnUi(() =>
        {
            // A connect that completes after Disconnect began is not reported as connected.
            if (_transport != transport || _closing) return;
            _connected = true;
            NoteSharing();
            _tab.Connected();
            // The screen may have changed size while connecting; the size is sent again now that
            // the transport can take it.
            SendSize();
        });
        transport.Ended += (end, message) => OnUi(() => { if (_transport == transport && !_closing) Finish(end, message); });
        var target = new TerminalTarget(type, host, port, user, settings.IdentityFile, settings.Legacy, !askPassword, password)
        {
            Forwards = settings.Forwards
        };
        // A connection through jump hosts carries its hops and a way to ask for their passwords.
        if (!route.IsDirect) target = target with
        {
            Hops = route.Hops,
            Jumps = new DialogJumpPrompts(() => _tab.Owner, _tab.Dispatcher),
            Name = _tab.Connection.Name
        };

        var (pixelWidth, pixelHeight) = Terminal.PixelSize();
        // The terminal is this view, so prompts during sign-in come back through AskAsync and
        // AskPasswordAsync.
        transport.ConnectAsync(target, Terminal.Screen.Columns, Terminal.Screen.Rows, pixelWidth, pixelHeight, this);
    }

    private void Finish(SessionEnd end, string message)
    {
        _connected = false;
        CancelQuestion();
        NoteSharing();
        // A close asked for by the user writes nothing to the screen and does not set _ended, so
        // Enter does not reconnect.
        if (end == SessionEnd.Closed) { _tab.Ended(end, message); return; }
        _ended = true;
        _lastMessage = message;
        // Line ends are turned into CR LF so each line of the message starts at the left edge.
        if (message.Length > 0) Terminal.Feed("\r\n" + message.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        Dim(Strings.Terminal_Ended);
        _tab.Ended(end, message);
    }

    private void Dim(string text) => Terminal.Feed($"\r\n\x1b[2m{text}\x1b[0m\r\n");

    private void SendSize()
    {
        _resize.Stop();
        if (!_connected || _transport is null) return;
        var (pixelWidth, pixelHeight) = Terminal.PixelSize();
        _transport.Resize(Terminal.Screen.Columns, Terminal.Screen.Rows, pixelWidth, pixelHeight);
    }

    private void ShowScroll()
    {
        // On the alternate screen there is no scrollback to show, so the bar is emptied and
        // disabled.
        int back = Terminal.Screen.AlternateScreen ? 0 : Terminal.Screen.ScrollbackCount;
        _scroll.Maximum = back;
        _scroll.ViewportSize = Terminal.Screen.Rows;
        _scroll.LargeChange = Math.Max(1, Terminal.Screen.Rows - 1);
        _scroll.SmallChange = 1;
        // Kept at the same offset from the bottom as Terminal.ScrollBack; see the flip in the
        // Scroll handler.
        _scroll.Value = back - Terminal.ScrollBack;
        _scroll.IsEnabled = back > 0;
    }

    // --- reading keystrokes ---

    private void OnInput(byte[] bytes)
    {
        // While a question is open every key goes to it, and none reaches the server.
        if (_question is { } question) { question.Take(bytes); return; }
        if (_ended)
        {
            // After the end an Enter reconnects.
            if (bytes.AsSpan().IndexOfAny((byte)'\r', (byte)'\n') >= 0) _tab.Reconnect();
            return;
        }
        if (_connected) _transport?.Send(bytes);
    }

    /// <summary>Ask for a line of input in the terminal. With <paramref name="echo"/> off (a
    /// password prompt) the typed text is not shown.</summary>
    public Task<string?> AskAsync(string prompt, bool echo)
    {
        // Continuations run asynchronously so a caller awaiting the answer never resumes inside
        // Take on the UI thread.
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() =>
        {
            // Once closing, every question is answered null at once so the transport is never left
            // waiting.
            if (_closing) { answer.TrySetResult(null); return; }
            // Only one question is open at a time; an older one is answered null.
            CancelQuestion();
            // The prompt is shown ending in exactly one space: "Password:" becomes "Password: ".
            Terminal.Feed(prompt.EndsWith(' ') || prompt.EndsWith(':') ? prompt.TrimEnd() + " " : prompt + " ");
            _question = new Question(this, echo, answer);
            NoteSharing();
            _tab.Dispatcher.BeginInvoke((Action)Focus, System.Windows.Threading.DispatcherPriority.Input);
        });
        return answer.Task;
    }

    /// <summary>A password question from a jump host, asked in a dialog.</summary>
    public Task<SignIn?> AskPasswordAsync(string prompt, bool canRemember)
    {
        var answer = new TaskCompletionSource<SignIn?>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() =>
        {
            if (_closing) { answer.TrySetResult(null); return; }
            try { answer.TrySetResult(SignInDialog.AskPassword(_tab.Owner, _tab.Connection.Name, prompt, canRemember)); }
            catch (InvalidOperationException) { answer.TrySetResult(null); }
        });
        return answer.Task;
    }

    /// <summary>Write a line of plain text into the screen (connection and host key notes).</summary>
    public void Notice(string text) => OnUi(() => { if (!_closing) Terminal.Feed(text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n"); });

    private void CancelQuestion()
    {
        var question = _question;
        _question = null;
        // Cleared before the answer is set, so code run by the answer sees no open question.
        question?.Answer.TrySetResult(null);
        NoteSharing();
    }

    public void Disconnect()
    {
        // Set first so that events already queued from the transport see it and do nothing.
        _closing = true;
        _resize.Stop();
        CancelQuestion();
        _transport?.Disconnect();
    }

    public void Focus()
    {
        if (Terminal.IsVisible && Window.GetWindow(Terminal) is { IsActive: true }) Keyboard.Focus(Terminal);
    }

    /// <summary>Work on the UI thread. When this view is in another window's tab it is not
    /// necessarily there already.</summary>
    private void OnUi(Action action)
    {
        if (_root.Dispatcher.CheckAccess()) action();
        else _root.Dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        Disconnect();
        _transport?.Dispose();
    }

    /// <summary>The transport behind a connection, replaceable for tests.</summary>
    internal static Func<ConnectionType, ITerminalTransport> TransportFactory { get; set; } = TerminalTransports.Create;

    /// <summary>What comes in while the program is asking for a line.</summary>
    private sealed class Question(TerminalSessionView owner, bool echo, TaskCompletionSource<string?> answer)
    {
        private readonly StringBuilder _text = new();
        public TaskCompletionSource<string?> Answer { get; } = answer;

        public void Take(byte[] bytes)
        {
            // Bracketed paste markers can come with a paste.
            string text = Encoding.UTF8.GetString(bytes).Replace("\x1b[200~", "").Replace("\x1b[201~", "");
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '\r':
                    case '\n':
                        // The question is cleared before the answer is set; anything after the
                        // Enter in the same bytes is dropped.
                        owner._question = null;
                        owner.Terminal.Feed("\r\n");
                        Answer.TrySetResult(_text.ToString());
                        owner.NoteSharing();
                        return;
                    case '\x03':
                        owner._question = null;
                        owner.Terminal.Feed("^C\r\n");
                        Answer.TrySetResult(null);
                        owner.NoteSharing();
                        return;
                    // Backspace and DEL remove one character; nothing happens on an empty line.
                    case '\x08' or '\x7f':
                        if (_text.Length > 0)
                        {
                            _text.Length--;
                            if (echo) owner.Terminal.Feed("\x08 \x08");
                        }
                        break;
                    case '\x15':                                  // control-U: the whole line
                        if (echo) owner.Terminal.Feed(new string('\x08', _text.Length) + new string(' ', _text.Length) + new string('\x08', _text.Length));
                        _text.Clear();
                        break;
                    case '\x1b':                                  // arrows and other escapes
                        // Skips ESC and, after "[" or "O", the parameter bytes up to the final
                        // byte in '@'..'~', so ESC [ A (up arrow) adds nothing. After any other
                        // byte that byte alone is skipped.
                        i++;
                        if (i < text.Length && (text[i] is '[' or 'O'))
                        {
                            while (i + 1 < text.Length && text[i + 1] is < '@' or > '~') i++;
                            i++;
                        }
                        break;
                    default:
                        // Other control characters are ignored.
                        if (c >= ' ')
                        {
                            _text.Append(c);
                            if (echo) owner.Terminal.Feed(c.ToString());
                        }
                        break;
                }
            }
        }
    }
}
