using System.Globalization;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteConnections.Core;
using RemoteConnections.Files;
using RemoteConnections.Platform;
using RemoteConnections.Resources;
using RemoteConnections.Sessions;
using RemoteConnections.Vnc;
using Renci.SshNet.Common;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using static RemoteConnections.Sessions.SessionEnd;

namespace RemoteConnections.ScreenSharing;

/// <summary>
/// One open VNC or macOS Screen Sharing screen as a tab view.
/// </summary>
/// <remarks>
/// <para>
/// It reports back through the tab like every other view — connected, lost, refused
/// — and VncClient's own reasons are translated into those.
/// </para>
/// <para>
/// The client is created in Connect, not in the constructor, because reconnecting
/// builds a fresh one; StopClient releases the client and any jump-host tunnel.
/// </para>
/// <para>
/// Clipboard text is shared while the view has focus. The jump-host handshake runs
/// off the UI thread.
/// </para>
/// </remarks>
public sealed class VncSessionView : ISessionView
{
    private readonly ISessionTab tab;
    private readonly Grid root;
    private readonly VncScreen screen;
    private readonly TextBlock status;
    private readonly DispatcherTimer clipboardTimer;
    private VncClient? client;
    private uint? clipboardSequence;
    private bool disposed;
    private JumpChain? chain;
    private JumpTunnel? way;
    private CancellationTokenSource? jumping;
    private int attempt;

    /// <summary>
    /// Builds the view for a tab: the screen, with the status line over it, and the
    /// clipboard watch; nothing is connected until Connect.
    /// </summary>
    public VncSessionView(ISessionTab tab)
    {
        this.tab = tab;
        // The screen gets its frame buffer from each client that Start attaches to it.
        screen = new VncScreen();
        AutomationProperties.SetName(screen, tab.Connection.Name);
        status = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 14,
            Margin = new Thickness(24),
            Visibility = Visibility.Collapsed,
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        // The status changes with each stage, so a screen reader is told politely.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        root = new Grid();
        root.Children.Add(screen);
        root.Children.Add(status);
        // Created stopped; it runs only while the screen has the keyboard (see
        // StartClipboardWatch).
        clipboardTimer = new DispatcherTimer(DispatcherPriority.Background, tab.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        clipboardTimer.Tick += OnClipboardTimerTick;
        screen.GotKeyboardFocus += OnGotKeyboardFocus;
        screen.LostKeyboardFocus += OnLostKeyboardFocus;
        Clipboard = new WindowsClipboardText();
        SavedPassword = CredentialStore.Password;
    }

    /// <inheritdoc />
    public FrameworkElement View => root;

    /// <summary>
    /// The screen this view draws.
    /// </summary>
    internal VncScreen Screen => screen;

    /// <summary>The client this view is talking through, or null between connections.</summary>
    internal VncClient? Client => client;

    internal Func<string, string?>? SavedPassword { get; set; }

    /// <summary>
    /// Where the clipboard is kept and watched — Windows' own unless replaced before
    /// Connect.
    /// </summary>
    internal IClipboardText? Clipboard { get; set; }

    /// <inheritdoc />
    public void Connect(bool askPassword)
    {
        if (disposed)
        {
            return;
        }

        StopClient();
        ConnectionSettings settings = tab.Settings;
        string host = settings.Host.Trim();
        string user = settings.User.Trim();
        // Ports outside 1 to 65535, including the unset value 0, fall back to the default Screen
        // Sharing port.
        int port = settings.Port is > 0 and <= 65535
            ? settings.Port
            : ConnectionTypes.DefaultPort(ConnectionType.Vnc);
        if (host.Length is 0)
        {
            tab.Ended(Failed, Strings.Vnc_NoServer);
            return;
        }

        ShowStatus(string.Format(CultureInfo.CurrentCulture,
            Strings.Session_Connecting, tab.Connection.Name));
        JumpRoute route = JumpRoutes.For(tab.Connection, settings);
        if (route.Problem.HasValue)
        {
            tab.Ended(Failed, JumpTexts.Problem(route));
            return;
        }

        if (route.IsDirect)
        {
            SignIn(askPassword, settings, host, port, user);
            return;
        }

        // The host is checked before it is used as a tunnel target on the jump hosts; direct
        // connections skip this check.
        if (!JumpHosts.IsSafeHost(host))
        {
            tab.Ended(Failed, Strings.Jump_BadServer);
            return;
        }

        // Opened off the UI thread: every hop's handshake and login takes
        // network round trips of its own.
        ThroughJumpHostsAsync(++attempt, route.Hops, host, port,
            () => SignIn(askPassword, settings, host, port, user));
    }

    /// <summary>
    /// Opens each hop's session off the UI thread, then runs <paramref name="next"/>
    /// back on it; a failed hop ends the tab with the server's own words, and a
    /// tab closed or reconnected or disconnected before that only releases
    /// whatever was opened so far.
    /// </summary>
    /// <param name="attempt">The attempt number this run was started with (see attempt).</param>
    /// <param name="hops">Every hop, outermost first.</param>
    /// <param name="host">The VNC server reached through them.</param>
    /// <param name="port">Its VNC port there.</param>
    /// <param name="next">The sign-in half of the connection.</param>
    private async Task ThroughJumpHostsAsync(
        int attempt, IReadOnlyList<JumpHop> hops,
        string host, int port, Action next)
    {
        // The source is stored in jumping so that StopClient, and through it Connect, Disconnect
        // and Dispose, can cancel a handshake still in progress.
        CancellationTokenSource cancel = jumping = new();
        DialogJumpPrompts prompts = new(() => tab.Owner, tab.Dispatcher);
        JumpChain? chain = null;
        JumpTunnel? way = null;
        string? failed = null;
        bool cancelled = false;
        try
        {
            chain = await Task.Run(
                () => JumpChain.Open(
                    hops, Core.Terminal.KnownHosts.ForUser(), Home,
                    prompts, cancel.Token),
                cancel.Token);
            // The tunnel is opened before next runs, because Start points the client at the
            // tunnel's local end instead of the real server.
            way = chain.Tunnel(host, port, true);
        }
        catch (JumpChainException ex)
        {
            cancelled = ex.Failure is JumpFailure.Cancelled;
            failed = JumpTexts.Failed(ex);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        catch (Exception ex) when (ex is SocketException or SshException or ObjectDisposedException)
        {
            failed = JumpTexts.Failed(ex.Message);
        }

        // Any one of these means this run's result must not be used. A newer Connect bumped
        // attempt, StopClient cancelled the token, the view was disposed, or a hop failed or was
        // cancelled. Whatever was opened so far is released here rather than kept.
        if (disposed || attempt != this.attempt || cancel.IsCancellationRequested
            || failed is not null || cancelled || chain is null)
        {
            way?.Dispose();
            chain?.Dispose();
            // The tab hears about the outcome only while this run is still the current one and
            // nobody called StopClient. A run overtaken by a reconnect or a disconnect ends
            // quietly, so it cannot end the tab under the newer connection.
            if (!disposed && attempt == this.attempt && !cancel.IsCancellationRequested)
            {
                if (cancelled)
                {
                    tab.Ended(SignedOut, "");
                }
                else
                {
                    tab.Ended(Failed, failed ?? Strings.Session_Failed);
                }
            }

            return;
        }

        this.chain = chain;
        this.way = way;
        // The chain and tunnel are handed to the fields only after every check has passed, so
        // StopClient never disposes a half-built chain that this method is also disposing.
        next();
    }

    /// <summary>The tunnel this session is talking through, or null on a direct one.</summary>
    internal JumpTunnel? Way => way;

    /// <summary>The SSH home folder the jump chain is opened with.</summary>
    private static string Home => Sessions.Terminal.SshTransport.Home;

    private void SignIn(bool askPassword, ConnectionSettings settings, string host, int port, string user)
    {
        // A saved password is reused only on a first try. When askPassword is set, an earlier
        // sign-in was refused, so the dialog opens with the refused text instead of retrying the
        // same password.
        if (!askPassword
            && SavedPassword!.Invoke(Core.SshFile.PasswordKey(user, host)) is { } saved)
        {
            Start(host, port, user, saved);
            return;
        }

        string prompt = askPassword ? Strings.SignIn_Refused : Strings.Vnc_AskPassword;
        SignIn? sign = SignIns.Ask(
            tab.Owner, tab.Connection, settings with { Type = ConnectionType.Vnc },
            user, prompt);
        // The dialog can stay open for a long time, and the view may be disposed while it is up.
        // In that case nothing is started or reported.
        if (disposed)
        {
            return;
        }

        // A null result means the user cancelled the dialog. That counts as signing out, not as a
        // failure.
        if (sign is null)
        {
            tab.Ended(SignedOut, "");
            return;
        }

        Start(host, port, sign.User.Trim(), sign.Password);
    }

    private void Start(string host, int port, string user, string password)
    {
        VncClient client = ClientFactory(new FrameBuffer());
        this.client = client;
        // Each connection starts with no sequence seen, so its first look always sends.
        clipboardSequence = null;
        this.screen.Attach(client);
        client.Connected += (_, _, _) => OnUiThread(client, DidConnect);
        client.Updated += screen.FramesChanged;
        client.Resized += (_, _) => screen.FramesChanged();
        client.CursorChanged += cursor => OnUiThread(client, () => screen.RemoteCursor = cursor);
        client.ClipboardReceived += text => OnUiThread(client, () => ClipboardFromServer(text));
        client.Ended += end => OnUiThread(client, () => DidEnd(end, host));
        // Expect is called before Start so that the tunnel is ready for the client's connection
        // through it.
        this.way?.Expect();
        client.Start(this.way?.Host ?? host, this.way?.Port ?? port, user, password);
    }

    /// <summary>The client a connection is made through: VncClient unless a test supplies its own.</summary>
    internal static Func<FrameBuffer, VncClient> ClientFactory { get; set; } = static frames =>
        new(frames);

    /// <summary>Runs an action here only when this view still owns this connection: the worker's queued callbacks can arrive after either has moved on.</summary>
    private void OnUiThread(VncClient owner, Action action)
    {
        _ = tab.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Callbacks from the worker are queued and can run after StopClient or a reconnect has
            // replaced the client. Comparing references drops every callback from a client this
            // view no longer holds.
            if (!disposed && ReferenceEquals(this.client, owner))
            {
                action();
            }
        }));
    }

    private void DidConnect()
    {
        screen.IsConnected = true;
        screen.Opacity = 1;
        status.Visibility = Visibility.Collapsed;
        tab.Connected();
        // Focus is taken only when the tab is showing, so a background tab that connects does not
        // steal focus.
        if (root.IsVisible)
        {
            Focus();
        }
    }

    private void DidEnd(VncEnd end, string host)
    {
        // Through a tunnel, a connection that failed at the jump host shows up as an ordinary
        // loss. Any recorded tunnel error turns it into Unreachable, so the message names the
        // server as unreachable instead of lost.
        if (way?.LastError is not null && end.Reason is VncEndReason.Lost)
        {
            end = end with { Reason = VncEndReason.Unreachable };
        }

        // The field is cleared first, so any callbacks still queued from this client are dropped
        // by OnUiThread.
        client = null;
        screen.ReleaseEverything();
        screen.IsConnected = false;
        screen.RemoteCursor = null;
        clipboardTimer.Stop();
        screen.Opacity = 0.35;
        status.Visibility = Visibility.Collapsed;
        switch (end.Reason)
        {
            case VncEndReason.UserRequired:
                tab.Ended(SessionEnd.Refused, Strings.Vnc_UserRequired);
                break;
            case VncEndReason.SignIn:
                tab.Ended(SessionEnd.Refused, Strings.Vnc_SignInFailed);
                break;
            case VncEndReason.Unreachable:
                tab.Ended(Failed, string.Format(CultureInfo.CurrentCulture, Strings.Vnc_Unreachable, host));
                break;
            case VncEndReason.Unsupported:
                tab.Ended(Failed, string.Format(CultureInfo.CurrentCulture, Strings.Vnc_Unsupported, end.Detail ?? ""));
                break;
            // Stopped comes from this view stopping the client itself, so the tab is not told
            // anything.
            case VncEndReason.Stopped:
                break;
            default:
                tab.Ended(Lost, string.Format(CultureInfo.CurrentCulture, Strings.Vnc_Lost, host));
                break;
        }

        // This is set after the tab has been told, so it holds the reason after any rewrite from
        // Lost to Unreachable.
        LastEnd = end;
    }

    /// <summary>The reason this view's last connection ended with, or null before any has ended.</summary>
    internal VncEnd? LastEnd { get; private set; }

    private void ShowStatus(string text)
    {
        status.Text = text;
        status.Visibility = Visibility.Visible;
        screen.Opacity = 0.35;
    }

    private void StopClient()
    {
        VncClient? client = this.client;
        // The field is cleared before Stop is called, so the Ended event that stopping raises
        // fails the ownership check in OnUiThread and never reaches DidEnd.
        this.client = null;
        clipboardTimer.Stop();
        screen.ReleaseEverything();
        screen.IsConnected = false;
        client?.Stop();
        // This cancels a jump-host handshake still running, so that its result is discarded
        // instead of being signed into.
        jumping?.Cancel();
        jumping = null;
        JumpTunnel? way = this.way;
        JumpChain? chain = this.chain;
        this.way = null;
        this.chain = null;
        way?.Dispose();
        chain?.Dispose();
    }

    /// <inheritdoc />
    public void Disconnect() => StopClient();

    /// <inheritdoc />
    public void Focus()
    {
        // Focus is taken only once connected, so a dimmed status screen never grabs the keyboard.
        if (!screen.IsConnected)
        {
            return;
        }

        _ = screen.Focus();
        _ = Keyboard.Focus(screen);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // This is set before StopClient, so that queued callbacks and the pending jump run see the
        // view as gone.
        disposed = true;
        StopClient();
    }

    /// <summary>
    /// Starts checking the clipboard while the view has focus, announcing its
    /// current text up first.
    /// </summary>
    private void StartClipboardWatch()
    {
        // The clipboard is watched only while a connected client exists; the focus handler may
        // fire before that happens.
        if (client is null || !screen.IsConnected)
        {
            return;
        }

        AnnounceClipboard();
        clipboardTimer.Start();
    }

    /// <summary>Sends this machine's clipboard text up, when it has changed since the last look.</summary>
    internal void AnnounceClipboard()
    {
        VncClient? client = this.client;
        if (client is null || !screen.IsConnected)
        {
            return;
        }

        uint sequence = Clipboard.Sequence;
        // The sequence starts at null on each connect, so the first look after it always sends.
        // After that, text is sent only when the clipboard has changed.
        if (sequence == clipboardSequence)
        {
            return;
        }

        clipboardSequence = sequence;
        // Empty or non-text clipboards are never sent, but their sequence is still recorded so
        // they are not checked again.
        if (Clipboard.GetText() is { Length: > 0 } text)
        {
            client.SendClipboard(text);
        }
    }

    /// <summary>
    /// Takes a text the server sent into this machine's clipboard, lining the line
    /// breaks up at \r\n.
    /// </summary>
    private void ClipboardFromServer(string text)
    {
        // Every line break is normalised to \r\n. For example, "a\r\nb\nc" becomes "a\nb\nc" and
        // then "a\r\nb\r\nc". Collapsing first prevents an existing \r\n from turning into \r\r\n.
        string windows = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\n", "\r\n", StringComparison.Ordinal);
        // Text that is already equal is not written again, so the clipboard sequence does not
        // change without need.
        if (Clipboard.GetText() != windows)
        {
            Clipboard.SetText(windows);
        }

        // The sequence after this view's own write is recorded, so the next timer tick does not
        // send the server's text straight back to it.
        clipboardSequence = Clipboard.Sequence;
    }

    private void OnClipboardTimerTick(object? sender, EventArgs e)
    {
        AnnounceClipboard();
    }

    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        StartClipboardWatch();
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        clipboardTimer.Stop();
    }
}
