using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Core.Rdp;
using RemoteConnections.Files;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;
using Renci.SshNet.Common;

namespace RemoteConnections.Sessions;

/// <summary>
/// A remote desktop session: the Remote Desktop client control in a tab, with the server's
/// certificate judged and the shared folder given a drive letter before it connects.
/// </summary>
public sealed class RdpSession : Session
{
    readonly IRdpClient _client;
    readonly DockPanel _layout;
    readonly Border _bar;

    // Waits for the window to settle before the server is asked for a new size.
    readonly DispatcherTimer _resize;

    string _user, _password;

    // What this connect holds until it ends: the shared folder's letter and the way through the
    // jump hosts.
    string? _drive;
    JumpChain? _chain;
    JumpTunnel? _way;

    // A newer connect bumps the attempt and cancels the previous one's token, so a late probe or
    // jump chain is dropped instead of connecting.
    int _attempt;
    CancellationTokenSource? _cancel;

    // Set first on close, so a late report from the client can't show the bar or reconnect.
    bool _closing;

    internal RdpSession(SessionManager manager, Main.Location location, Core.Connection connection, IRdpClient client, string user, string password)
        : base(manager, location, connection)
    {
        _client = client;
        _user = user;
        _password = password;
        _layout = new DockPanel { LastChildFill = true, Background = Brushes.Black };

        // Docked along the bottom like a notification bar, before the client so the client fills
        // the rest.
        _bar = NewBar();
        DockPanel.SetDock(_bar, System.Windows.Controls.Dock.Bottom);
        _layout.Children.Add(_bar);
        _layout.Children.Add(_client.View);

        _resize = new DispatcherTimer(DispatcherPriority.Background, _layout.Dispatcher) { Interval = TimeSpan.FromMilliseconds(400) };
        _resize.Tick += (_, _) => Resize();
        _layout.SizeChanged += (_, _) =>
        {
            _resize.Stop();
            _resize.Start();
        };

        _client.LoggedIn += OnLoggedIn;
        _client.Disconnected += OnDisconnected;
        // Back from full screen the tab's own size applies again.
        _client.FullScreenLeft += OnFullScreenLeft;
    }

    public override FrameworkElement View => _layout;

    internal override void Start()
    {
        if (_closing)
        {
            return;
        }

        // Whatever the previous connect still holds is given back first.
        _cancel?.Cancel();
        _cancel = new CancellationTokenSource();
        Release();
        int attempt = ++_attempt;
        CancellationToken cancel = _cancel.Token;

        Phase = SessionPhase.Connecting;
        Message = "";
        _bar.Visibility = Visibility.Collapsed;
        CardButtons = Array.Empty<Button>();
        Manager.RaiseChanged();

        // Never connect before the tab is shown: the control needs its window and the size.
        if (_layout.IsLoaded && _layout.ActualWidth > 0)
        {
            _ = ConnectAsync(attempt, cancel);
        }
        else
        {
            _layout.Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            _layout.Loaded -= OnLoaded;
            _layout.Dispatcher.BeginInvoke(() => _ = ConnectAsync(attempt, cancel), DispatcherPriority.Loaded);
        }
    }

    bool Stale(int attempt) => _closing || attempt != _attempt;

    async Task ConnectAsync(int attempt, CancellationToken cancel)
    {
        if (Stale(attempt))
        {
            return;
        }

        ConnectionSettings settings = Location.Library.Settings(Connection);
        var (host, port) = RdpAddress.Parse(settings.Host);
        if (host.Length == 0)
        {
            Fail(Strings.Editor_NoServer);
            return;
        }

        JumpRoute route = JumpRoutes.For(Connection, settings);
        if (route.Problem.HasValue)
        {
            Fail(JumpTexts.Problem(route));
            return;
        }

        if (!route.IsDirect)
        {
            // The gateway connects from its own side, where the tunnel's end means nothing.
            if (settings.Gateway.Trim().Length > 0)
            {
                Fail(Strings.Jump_RdpGateway);
                return;
            }

            if (!JumpHosts.IsSafeHost(host))
            {
                Fail(Strings.Jump_BadServer);
                return;
            }

            string? failed = null;
            JumpChain? chain = null;
            JumpTunnel? way = null;
            try
            {
                // Every hop's handshake and sign-in takes round trips, so the chain opens off the
                // UI thread; the prompts come back to it.
                var prompts = new DialogJumpPrompts(() => Manager.Owner, _layout.Dispatcher);
                chain = await Task.Run(() => JumpChain.Open(route.Hops, Core.Terminal.KnownHosts.ForUser(), Terminal.SshTransport.Home, prompts, cancel), cancel);
                way = chain.Tunnel(host, port, true);
            }
            catch (JumpChainException ex)
            {
                failed = JumpTexts.Failed(ex);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is SocketException or SshException or ObjectDisposedException)
            {
                failed = JumpTexts.Failed(ex.Message);
            }

            if (Stale(attempt) || cancel.IsCancellationRequested || chain is null || way is null)
            {
                way?.Dispose();
                chain?.Dispose();
                if (!Stale(attempt) && !cancel.IsCancellationRequested)
                {
                    Fail(failed ?? Strings.Session_Failed);
                }

                return;
            }

            _chain = chain;
            _way = way;
        }

        // The server's certificate is judged here, before the password goes anywhere near it.
        ProbeResult probe;
        try
        {
            if (_way is { } tunnel)
            {
                tunnel.Expect();
                probe = await Manager.ProbeCertificateThrough(host, port, tunnel.Host, tunnel.Port, cancel);
            }
            else
            {
                probe = await Manager.ProbeCertificate(host, port, cancel);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (Stale(attempt))
        {
            return;
        }

        // A server without TLS, or one the probe couldn't reach, is left to the control, which
        // warns or fails as the connection's authentication level says.
        bool trusted = false;
        if (probe.Outcome == ProbeOutcome.Certificate)
        {
            if (!Trust(host, port, probe.Certificate))
            {
                Fail(Strings.Certificate_Refused);
                return;
            }

            trusted = true;
        }

        // The dialog may have taken long enough for the tab to close or reconnect.
        if (Stale(attempt))
        {
            return;
        }

        // The folder from the preferences is shared as a drive of its own, while the connection
        // asks for sharing and the folder is there.
        string? folder = settings.SharedFolder ? Preferences.Shared.SharedFolderOrDefault : null;
        _drive = folder is null ? null : Manager.AcquireDrive(folder);

        RdpOptions options = Options(settings, host, port, trusted);
        _way?.Expect();
        _client.Connect(options);
    }

    /// <summary>What the client connects with: the connection's settings, the preferences and the tab's size.</summary>
    RdpOptions Options(ConnectionSettings settings, string host, int port, bool trusted)
    {
        var defaults = new RdpOptions();
        RdpFile? file = ReadFile(Connection.Path);
        Preferences preferences = Preferences.Shared;
        var (width, height, desktopScale, deviceScale) = Size(settings.FullScreen);
        return new RdpOptions
        {
            // Through jump hosts the client connects to the tunnel's local end.
            Host = _way?.Host ?? host,
            Port = _way?.Port ?? port,
            User = _user,
            Password = _password,
            Width = width,
            Height = height,
            DesktopScale = desktopScale,
            DeviceScale = deviceScale,
            DynamicResolution = settings.DynamicResolution,
            FullScreen = settings.FullScreen,
            Clipboard = settings.Clipboard,
            SharedDrive = _drive ?? "",
            // Without the server's sound nothing plays (audiomode 2); with it, as the file says, or
            // on this computer (0) when the file doesn't say.
            Audio = preferences.PlaySound ? file?.Int("audiomode") ?? 0 : 2,
            KeyboardHook = preferences.KeyboardHook,
            Gateway = settings.Gateway.Trim(),
            // Without the full resolution the picture is drawn at the tab's scale, and stretched
            // to fill it.
            SmartSizing = !preferences.FullResolution,
            Title = Connection.Name,
            // A certificate judged here is not asked about a second time by the control.
            AuthenticationLevel = trusted ? 0 : file?.Int("authentication level") ?? defaults.AuthenticationLevel,
        };
    }

    static RdpFile? ReadFile(string path)
    {
        try
        {
            return RdpFile.Read(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The settings were read a moment ago; the few options only the file holds keep
            // their defaults.
            return null;
        }
    }

    /// <summary>
    /// The desktop's size in pixels with its scales: the tab's, or the screen's in full screen.
    /// With the full resolution a high-DPI display gets its real pixels and the scale to match.
    /// </summary>
    (int width, int height, int desktopScale, int deviceScale) Size(bool fullScreen)
    {
        double dpi = VisualTreeHelper.GetDpi(_layout).DpiScaleX;
        double width = _layout.ActualWidth * dpi, height = (_layout.ActualHeight - (_bar.IsVisible ? _bar.ActualHeight : 0)) * dpi;
        if (fullScreen && Window.GetWindow(_layout) is { } window)
        {
            var bounds = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).Bounds;
            width = bounds.Width;
            height = bounds.Height;
        }

        int desktopScale = 100;
        if (Preferences.Shared.FullResolution)
        {
            desktopScale = (int)Math.Round(dpi * 100);
        }
        else
        {
            width /= dpi;
            height /= dpi;
        }

        // The device scale takes only these three values.
        int deviceScale = desktopScale >= 180 ? 180 : desktopScale >= 140 ? 140 : 100;
        // The server takes even widths and heights from 200 to 8192.
        return (Math.Clamp((int)width, 200, 8192) & ~1, Math.Clamp((int)height, 200, 8192) & ~1, desktopScale, deviceScale);
    }

    void Resize()
    {
        _resize.Stop();
        if (_closing || Phase != SessionPhase.Connected)
        {
            return;
        }

        var (width, height, desktopScale, deviceScale) = Size(false);
        _client.Resize(width, height, desktopScale, deviceScale);
    }

    /// <summary>
    /// Whether to connect to a server whose certificate was not issued by a trusted authority:
    /// the user is asked, unless the same certificate was trusted for good before.
    /// </summary>
    bool Trust(string host, int port, ProbedCertificate certificate)
    {
        if (certificate.Valid)
        {
            return true;
        }

        CertificateTrust trust = SessionManager.CertificateTrust;
        string? known = trust.Trusted(host, port);
        if (string.Equals(known, certificate.Sha256, StringComparison.Ordinal))
        {
            return true;
        }

        // A fingerprint on record that no longer matches is a changed certificate.
        bool changed = known is not null;
        string heading = changed ? Strings.Certificate_Changed
            : string.Format(CultureInfo.CurrentCulture, Strings.Certificate_Unverified, host);
        string text = changed ? Strings.Certificate_ChangedText : Strings.Certificate_UntrustedText;
        if (certificate.NameMismatch)
        {
            text += "\n\n" + Strings.Certificate_IssuedForOther;
        }

        text += "\n\n" + Strings.Certificate_IssuedFor + ": " + certificate.IssuedFor
            + "\n" + string.Format(CultureInfo.CurrentCulture, Strings.Certificate_Fingerprint, certificate.Sha256);

        MessageBoxResult answer = MessageDialog.Ask(Manager.Owner, heading, text, MessageBoxImage.Warning, MessageBoxResult.Cancel,
            (Strings.Certificate_TrustAlways, MessageBoxResult.Yes),
            (Strings.Certificate_TrustOnce, MessageBoxResult.OK),
            (Strings.Dialog_Cancel, MessageBoxResult.Cancel));
        if (answer == MessageBoxResult.Yes)
        {
            trust.TrustAlways(host, port, certificate.Sha256);
        }

        return answer is MessageBoxResult.Yes or MessageBoxResult.OK;
    }

    void OnLoggedIn() => OnUi(() =>
    {
        if (_closing)
        {
            return;
        }

        Phase = SessionPhase.Connected;
        Message = "";
        _bar.Visibility = Visibility.Collapsed;
        CardButtons = Array.Empty<Button>();
        Manager.RaiseChanged();
    });

    void OnFullScreenLeft() => OnUi(() =>
    {
        _resize.Stop();
        _resize.Start();
    });

    void OnDisconnected(RdpDisconnect disconnect) => OnUi(() =>
    {
        // The connection is over, so the letter and the tunnel are given back whatever comes next.
        Release();
        if (_closing)
        {
            return;
        }

        RdpEnd end = disconnect.End;
        if (end is RdpEnd.Closed or RdpEnd.SignedOut)
        {
            // Ended from the server's side or signed out there: the tab closes too, queued so the
            // close doesn't run inside the control's own event.
            _closing = true;
            _layout.Dispatcher.BeginInvoke(() => Manager.Close(this));
            return;
        }

        Phase = end switch
        {
            RdpEnd.Refused => SessionPhase.Refused,
            RdpEnd.Lost => SessionPhase.Lost,
            _ => SessionPhase.Failed,
        };
        // The control's own description wins; without one the text for the phase stands.
        Message = disconnect.Description.Length > 0 ? disconnect.Description : Phase switch
        {
            SessionPhase.Refused => Strings.Session_Refused,
            SessionPhase.Lost => Strings.Session_Lost,
            _ => Strings.Session_Failed,
        };
        ShowBar(_bar);
        Manager.RaiseChanged();
    });

    /// <summary>Ends a connect that never reached the client.</summary>
    void Fail(string message)
    {
        Release();
        Phase = SessionPhase.Failed;
        Message = message.Length > 0 ? message : Strings.Session_Failed;
        ShowBar(_bar);
        Manager.RaiseChanged();
    }

    /// <summary>Gives back the shared folder's letter and the way through the jump hosts.</summary>
    void Release()
    {
        if (_drive is not null)
        {
            Manager.ReleaseDrive(_drive);
            _drive = null;
        }

        _way?.Dispose();
        _way = null;
        _chain?.Dispose();
        _chain = null;
    }

    // ====================================================================
    // Session
    // ====================================================================

    internal override void Disconnect()
    {
        // Set before the client disconnects, so the end it reports is dropped.
        _closing = true;
        _cancel?.Cancel();
        _client.Disconnect();
        Manager.Close(this);
    }

    internal override void Reconnect()
    {
        Start();
    }

    /// <summary>Asks for the sign-in again after a refusal, then connects with what was typed.</summary>
    internal override void EnterPassword()
    {
        SignIn? entered = SignIns.Ask(Manager.Owner, Connection, Location.Library.Settings(Connection), _user, Strings.SignIn_Refused);
        if (entered is null)
        {
            return;
        }

        _user = entered.User;
        _password = entered.Password;
        Start();
    }

    /// <summary>The remote screen takes the keys as soon as its tab is shown.</summary>
    internal override void Shown()
    {
        _client.View.Focus();
    }

    public override void Dispose()
    {
        // Blocks any queued connect or report that arrives after disposal.
        _closing = true;
        _cancel?.Cancel();
        _resize.Stop();
        _client.LoggedIn -= OnLoggedIn;
        _client.Disconnected -= OnDisconnected;
        _client.FullScreenLeft -= OnFullScreenLeft;
        _client.Dispose();
        Release();
    }
}
