/*
 * Hosts a COM remote desktop ActiveX control inside a WPF element and drives sessions through it.
 * Connect creates the control on first use, pushes the options into the control's settings objects
 * and starts connecting; later calls reuse the same control. The nested Events sink is subscribed
 * by RdpControl to the control's callbacks and routes login, disconnect and full-screen exit back
 * to the owning client, which raises its own events. The _loggedIn, _requested, _ended and
 * _disposed flags are shared by both classes and decide how a disconnect is reported and whether
 * auto-reconnect continues.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace RemoteConnections.Sessions;

public sealed class ActiveXRdpClient : IRdpClient, IDisposable
{
    /// <summary>
    /// Null until the first Connect finds a creatable class; Dispose sets it back to null.
    /// </summary>
    RdpControl? _control;
    /// <summary>
    /// _loggedIn is set by the login callback and _requested by Disconnect or Dispose. _ended is
    /// set by the first Ended call, so each session reports its disconnect once. Connect clears the
    /// first three for each new session.
    /// </summary>
    bool _loggedIn, _requested, _ended, _disposed;
    readonly WindowsFormsHost _host = new() { Background = Brushes.Black };
    /// <summary>
    /// Created with the client and handed to the control, so callbacks reach this instance through
    /// its Owner field until Dispose clears it.
    /// </summary>
    readonly Events _events = new();
    /// <summary>
    /// Options of the latest Connect; Resize reads DynamicResolution from them.
    /// </summary>
    RdpOptions _options = new();

    /// <summary>
    /// Comma-separated names of the local drives seen by the last ShareOnly run, or empty before
    /// one.
    /// </summary>
    public string DriveNames { get; private set; } = "";

    public ActiveXRdpClient() => _events.Owner = this;

    public FrameworkElement View => _host;
    public event Action? LoggedIn;
    public event Action<RdpDisconnect>? Disconnected;
    public event Action? FullScreenLeft;

    /// <summary>One line per notable event, for diagnosing protocol failures.</summary>
    internal static Action<string>? Trace { get; set; }

    public string? ClassName { get; private set; }
    /// <summary>
    /// Late-bound access to the control; it assumes _control exists, so callers check for null or
    /// run only once the control has been created.
    /// </summary>
    private dynamic Ocx => _control!.Ocx;

    /// <summary>Sets one property, keeping going when this particular control
    /// rejects it. Several settings aren't supported by every control
    /// revision.</summary>
    static void Set(string name, Action set)
    {
        // Only the listed exception types are swallowed and traced; any other exception propagates
        // to the caller, which in Connect is its own catch.
        try
        {
            set();
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or ArgumentException or InvalidCastException or NotImplementedException
            or System.Reflection.TargetInvocationException)
        {
            // Named so a setting this revision refuses is findable in the
            // diagnostic log, rather than vanishing into silence.
            Trace?.Invoke($"setting {name} refused: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Passes the value by reference as the extended settings method requires; unlike Set, a
    /// COMException here is dropped without a trace.
    /// </summary>
    static void SetExtended(IMsRdpExtendedSettings settings, string name, object value)
    {
        try
        {
            settings.SetProperty(name, ref value);
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Configures the control and starts connecting; the outcome arrives later through the Events
    /// callbacks, not as a return value.
    /// </summary>
    public void Connect(RdpOptions options)
    {
        // After Dispose the control and host are gone, so a late call does nothing and raises no
        // event.
        if (_disposed)
        {
            return;
        }

        // Each connect is a session of its own: it may end, and be reported, once again.
        _options = options;
        _loggedIn = _requested = _ended = false;
        if (_control is null)
        {
            // The strict check, so a class that is registered but won't load is reported as a
            // missing client rather than failing inside the host.
            if (RdpClasses.Creatable() is not { } rdp)
            {
                // Raised here directly rather than through Ended, which reads the reason text from
                // a control that doesn't exist here. The code 0x1_0000 is the same one used when
                // the control refuses the connection.
                _ended = true;
                Disconnected?.Invoke(new RdpDisconnect(0x1_0000, 0, Resources.Strings.Session_NoControl, false, false));
                return;
            }

            ClassName = rdp.name;
            Trace?.Invoke($"class {rdp.name}");
            // The class id from the lookup selects which control the AxHost instantiates, and the
            // shared sink is subscribed when the control creates its sink.
            _control = new RdpControl(rdp.id, _events);
            // The control only comes alive inside a window, so it is hosted before it is created.
            _host.Child = _control;
            _control.CreateControl();
        }

        try
        {
            // These assignments go straight through, not through Set; a failure here skips every
            // later setting and lands in the catch below, ending the session.
            Ocx.Server = options.Host;
            Ocx.UserName = options.User;
            Ocx.DesktopWidth = options.Width;
            Ocx.DesktopHeight = options.Height;
            Ocx.FullScreen = options.FullScreen;
            Set("FullScreenTitle", () => Ocx.FullScreenTitle = options.Title);
            Set("ColorDepth", () => Ocx.ColorDepth = 32);

            // Fetched once and reused by the lambdas below; if the property is missing, the binder
            // exception ends the connect attempt.
            dynamic advanced = Ocx.AdvancedSettings9;
            advanced.RDPPort = options.Port;
            advanced.ClearTextPassword = options.Password;
            Set("AuthenticationLevel", () => advanced.AuthenticationLevel = (uint)options.AuthenticationLevel);
            Set("EnableCredSspSupport", () => advanced.EnableCredSspSupport = true);
            Set("SmartSizing", () => advanced.SmartSizing = options.SmartSizing);
            Set("RedirectClipboard", () => advanced.RedirectClipboard = options.Clipboard);
            // Redirection is switched on only when a folder letter was requested; ShareOnly later
            // narrows which drives actually go.
            Set("RedirectDrives", () => advanced.RedirectDrives = options.SharedDrive.Length > 0);
            Set("RedirectPrinters", () => advanced.RedirectPrinters = false);
            Set("AudioRedirectionMode", () => advanced.AudioRedirectionMode = (uint)options.Audio);
            Set("EnableAutoReconnect", () => advanced.EnableAutoReconnect = true);
            Set("ContainerHandledFullScreen", () => advanced.ContainerHandledFullScreen = 0);
            Set("DisplayConnectionBar", () => advanced.DisplayConnectionBar = true);
            Set("GrabFocusOnConnect", () => advanced.GrabFocusOnConnect = true);
            // This setting lives on the secured settings object rather than the advanced one.
            Set("KeyboardHookMode", () => Ocx.SecuredSettings3.KeyboardHookMode = options.KeyboardHook);

            if (options.Gateway.Length > 0)
            {
                // Direct use of the gateway, signed in to with the same account as the server.
                Set("GatewayHostname", () => Ocx.TransportSettings2.GatewayHostname = options.Gateway);
                // Each gateway value is passed as uint and set separately, so one refused value
                // doesn't stop the rest.
                Set("GatewayUsageMethod", () => Ocx.TransportSettings2.GatewayUsageMethod = 1u);
                Set("GatewayProfileUsageMethod", () => Ocx.TransportSettings2.GatewayProfileUsageMethod = 1u);
                Set("GatewayCredsSource", () => Ocx.TransportSettings2.GatewayCredsSource = 4u);
                Set("GatewayCredSharing", () => Ocx.TransportSettings2.GatewayCredSharing = 1u);
            }

            // The sign-in was asked for before connecting; the control asks for nothing and warns
            // about nothing the connection's own settings already decided.
            object raw = _control.RawOcx;
            // The cast runs inside Set, so a control lacking this interface throws
            // InvalidCastException, which Set traces instead of ending the connect. The inner Set
            // calls let each setter fail on its own.
            Set("NonScriptable", () =>
            {
                var nonScriptable = (IMsRdpClientNonScriptable5)raw;
                Set("PromptForCredentials", () => nonScriptable.SetPromptForCredentials(false));
                Set("AllowPromptingForCredentials", () => nonScriptable.SetAllowPromptingForCredentials(false));
                Set("PromptForCredsOnClient", () => nonScriptable.SetPromptForCredsOnClient(false));
                Set("AllowCredentialSaving", () => nonScriptable.SetAllowCredentialSaving(false));
                Set("NegotiateSecurityLayer", () => nonScriptable.SetNegotiateSecurityLayer(true));
                Set("EnableCredSspSupport", () => nonScriptable.SetEnableCredSspSupport(true));
                Set("ShowRedirectionWarningDialog", () => nonScriptable.SetShowRedirectionWarningDialog(false));
                Set("WarnAboutSendingCredentials", () => nonScriptable.SetWarnAboutSendingCredentials(false));
                Set("WarnAboutClipboardRedirection", () => nonScriptable.SetWarnAboutClipboardRedirection(false));
                Set("WarnAboutPrinterRedirection", () => nonScriptable.SetWarnAboutPrinterRedirection(false));
                Set("RedirectDynamicDrives", () => nonScriptable.SetRedirectDynamicDrives(false));
                Set("RedirectDynamicDevices", () => nonScriptable.SetRedirectDynamicDevices(false));
                // Passing false keeps the bar enabled, in line with DisplayConnectionBar above.
                Set("DisableConnectionBar", () => nonScriptable.SetDisableConnectionBar(false));
                // An empty title leaves the bar's default text in place.
                if (options.Title.Length > 0)
                {
                    Set("ConnectionBarText", () => nonScriptable.SetConnectionBarText(options.Title));
                }

                // Only the shared folder's letter goes to the server; an empty one shares none.
                Set("Drives", () => ShareOnly(nonScriptable, options.SharedDrive.Length > 0 ? options.SharedDrive : null));
            });

            // Same pattern: a control lacking this interface is traced by Set, and the scale
            // factors are simply not applied.
            Set("ExtendedSettings", () =>
            {
                var extended = (IMsRdpExtendedSettings)raw;
                SetExtended(extended, "DesktopScaleFactor", (uint)options.DesktopScale);
                SetExtended(extended, "DeviceScaleFactor", (uint)options.DeviceScale);
            });

            // Traced before the call, so the log shows the target even when Connect throws.
            Trace?.Invoke($"connecting to {options.Host}:{options.Port} at {options.Width}x{options.Height}");
            Ocx.Connect();
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or InvalidCastException or InvalidOperationException)
        {
            // A control that refuses the connection itself ends it like a fatal error would.
            Trace?.Invoke($"connect refused: {ex.GetType().Name} {ex.Message}");
            // Ended still asks the control for an extended reason and description, tolerating
            // failures there.
            Ended(0x1_0000);
        }
    }

    /// <summary>
    /// Marks the disconnect as requested first, so the report carries that flag and any
    /// auto-reconnect is stopped.
    /// </summary>
    public void Disconnect()
    {
        _requested = true;
        if (_control is null)
        {
            // No control means no session ever started, so nothing is reported.
            return;
        }

        try
        {
            // A connected control gets a real disconnect, whose outcome then arrives through
            // OnDisconnected.
            if ((int)Ocx.Connected != 0)
            {
                Ocx.Disconnect();
            }
            else
            {
                // Not connected, so no callback will follow and reason 1 is reported here. The
                // _ended flag keeps this from doubling a report that already went out.
                Ended(1);
            }
        }
        catch (COMException)
        {
            Ended(1);
        }
    }

    /// <summary>
    /// Acts only on a logged-in session whose options ask for dynamic resolution; otherwise the
    /// call is ignored.
    /// </summary>
    public void Resize(int width, int height, int desktopScale, int deviceScale)
    {
        if (!_loggedIn || _control is null || !_options.DynamicResolution)
        {
            return;
        }

        try
        {
            // Physical size in millimetres from pixels at 96 dpi scaled by the desktop percentage.
            // For example, 1920 pixels at 150 gives 144 dpi, and 1920 × 25.4 / 144 ≈ 338.67 rounds
            // to 339.
            uint mmWidth = (uint)Math.Round(width * 25.4 / (96.0 * desktopScale / 100));
            uint mmHeight = (uint)Math.Round(height * 25.4 / (96.0 * desktopScale / 100));
            // A COMException from the update is ignored and the session keeps running.
            Ocx.UpdateSessionDisplaySettings(
                (uint)width, (uint)height, mmWidth, mmHeight, 0u, (uint)desktopScale, (uint)deviceScale);
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Looks up one state value by name and converts COM results to plain int or bool. Unknown
    /// names give null, as does a COMException or the lack of a control.
    /// </summary>
    public object? Read(string what)
    {
        if (_control is null)
        {
            return null;
        }

        try
        {
            return what switch
            {
                "Class" => ClassName,
                "Connected" => (int)Ocx.Connected,
                "DesktopWidth" => (int)Ocx.DesktopWidth,
                "DesktopHeight" => (int)Ocx.DesktopHeight,
                "RedirectClipboard" => (bool)Ocx.AdvancedSettings9.RedirectClipboard,
                "RedirectDrives" => (bool)Ocx.AdvancedSettings9.RedirectDrives,
                "AudioRedirectionMode" => (int)(uint)Ocx.AdvancedSettings9.AudioRedirectionMode,
                "SharedDriveFound" => SharedDriveFound,
                "DriveNames" => DriveNames,
                _ => null
            };
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>Whether a local drive whose name matches the requested drive
    /// was found and redirected.</summary>
    public bool SharedDriveFound { get; private set; }

    /// <summary>
    /// Goes through each local drive the control lists and redirects only those whose name contains
    /// the requested text, ignoring case. A null drive turns redirection off for all of them.
    /// </summary>
    void ShareOnly(IMsRdpClientNonScriptable5 nonScriptable, string? drive)
    {
        // Reset first, so a run that matches nothing reports false even after an earlier match.
        SharedDriveFound = false;
        var names = new List<string>();
        var collection = nonScriptable.GetDriveCollection();
        collection.RescanDrives(false);
        uint count = collection.DriveCount();
        for (uint i = 0; i < count; i++)
        {
            var share = collection.DriveByIndex(i);
            // Trailing NULs and spaces are removed, so the Contains test and DriveNames see only
            // the visible text.
            string name = share.Name().TrimEnd('\0', ' ');
            names.Add(name);
            // Contains rather than equality means several drives may match, and every match is
            // redirected.
            bool match = drive is not null
                && name.Contains(drive, StringComparison.OrdinalIgnoreCase);
            share.SetRedirectionState(match);
            SharedDriveFound |= match;
        }
        DriveNames = string.Join(", ", names);
    }

    /// <summary>
    /// Reports the end of a session once; whichever of the callbacks, Disconnect or the connect
    /// failure path arrives first decides the reason.
    /// </summary>
    void Ended(int reason)
    {
        if (_ended)
        {
            return;
        }

        _ended = true;
        int extended = 0;
        string text = "";
        try
        {
            // Extended reason and description are best effort; if the control can't give them, the
            // event carries 0 and an empty text.
            extended = (int)Ocx.ExtendedDisconnectReason;
            text = (string)Ocx.GetErrorDescription((uint)reason, (uint)extended);
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or InvalidCastException)
        {
        }

        // Carries whether login had happened and whether the end was asked for, so subscribers can
        // tell a dropped session from a closed one.
        Disconnected?.Invoke(new RdpDisconnect(reason, extended, text, _loggedIn, _requested));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Set before disconnecting, so an auto-reconnect callback during teardown is told to stop.
        _requested = true;
        // With the owner detached, late callbacks only trace, so no LoggedIn or Disconnected event
        // is raised after Dispose.
        _events.Owner = null;
        if (_control is not null)
        {
            try
            {
                if ((int)Ocx.Connected != 0)
                {
                    Ocx.Disconnect();
                }
            }
            catch (COMException)
            {
            }

            // The control leaves the host before it is disposed, and the host is disposed last.
            _host.Child = null;
            _control.Dispose();
            _control = null;
        }

        _host.Dispose();
    }

    internal Events EventSink => _events;

    /// <summary>
    /// COM-visible with no class interface, so the control reaches it only through IMsTscAxEvents.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Events : IMsTscAxEvents
    {
        /// <summary>
        /// Null after Dispose; each handler that acts on the owner checks it first.
        /// </summary>
        internal ActiveXRdpClient? Owner;
        /// <summary>
        /// Values written to continueState in OnAutoReconnecting.
        /// </summary>
        internal const int AutoReconnectAutomatic = 0, AutoReconnectStop = 1;

        public void OnConnecting() => Trace?.Invoke("OnConnecting");

        public void OnConnected() => Trace?.Invoke("OnConnected");

        public void OnLoginComplete()
        {
            Trace?.Invoke("OnLoginComplete");
            // Copied to a local, so the check and the uses see the same reference.
            var owner = Owner;
            if (owner is null)
            {
                return;
            }
            // Set before raising LoggedIn, so a handler that calls Resize finds the session logged
            // in.
            owner._loggedIn = true;
            owner.LoggedIn?.Invoke();
        }

        public void OnDisconnected(int discReason)
        {
            Trace?.Invoke($"OnDisconnected 0x{discReason:X}");
            Owner?.Ended(discReason);
        }

        public void OnEnterFullScreenMode() => Trace?.Invoke("OnEnterFullScreenMode");

        public void OnLeaveFullScreenMode()
        {
            Trace?.Invoke("OnLeaveFullScreenMode");
            Owner?.FullScreenLeft?.Invoke();
        }

        public void OnFatalError(int errorCode)
        {
            Trace?.Invoke($"OnFatalError {errorCode}");
            // Folds the code into the 0x1_0000 bit: code 0 gives 0x1_0000 itself and code 5 gives
            // 0x1_0005.
            Owner?.Ended(errorCode == 0 ? 0x1_0000 : 0x1_0000 | errorCode);
        }

        public void OnWarning(int warningCode) => Trace?.Invoke($"OnWarning {warningCode}");

        public void OnRemoteDesktopSizeChange(int width, int height)
            => Trace?.Invoke($"OnRemoteDesktopSizeChange {width}x{height}");

        /// <summary>
        /// Closing is allowed every time, without asking.
        /// </summary>
        public void OnConfirmClose(out bool allowClose) => allowClose = true;

        /// <summary>
        /// Logon continues for every key; only the key's length is logged, not its content.
        /// </summary>
        public void OnReceivedTSPublicKey(string publicKey, out bool continueLogon)
        {
            Trace?.Invoke($"OnReceivedTSPublicKey ({publicKey.Length} characters)");
            continueLogon = true;
        }

        /// <summary>Stops automatic reconnection once the tab has closed or a
        /// disconnect was requested; continuing would reconnect a session
        /// nobody is looking at.</summary>
        public void OnAutoReconnecting(int disconnectReason, int attemptCount, out int continueState)
        {
            var owner = Owner;
            // Stops when there is no owner or a disconnect was asked for; otherwise the control
            // keeps reconnecting.
            bool stop = owner is null || owner._requested || owner._disposed;
            Trace?.Invoke(
                $"OnAutoReconnecting 0x{disconnectReason:X} attempt {attemptCount}{(stop ? ", stopped (tab closed)" : "")}");
            continueState = stop ? AutoReconnectStop : AutoReconnectAutomatic;
        }

        public void OnAuthenticationWarningDisplayed()
            => Trace?.Invoke("OnAuthenticationWarningDisplayed");

        public void OnAuthenticationWarningDismissed()
            => Trace?.Invoke("OnAuthenticationWarningDismissed");

        public void OnLogonError(int error) => Trace?.Invoke($"OnLogonError {error}");

        public void OnAutoReconnected() => Trace?.Invoke("OnAutoReconnected");

        public void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount)
            => Trace?.Invoke(
                $"OnAutoReconnecting2 0x{disconnectReason:X} network {networkAvailable} attempt {attemptCount}/{maxAttemptCount}");
    }

    /// <summary>
    /// AxHost wrapper that instantiates the control by class id and subscribes the Events sink to
    /// its callbacks.
    /// </summary>
    sealed class RdpControl : AxHost
    {
        Events? _events;
        ConnectionPointCookie? _cookie;

        public RdpControl(string clsid, Events events) : base(clsid) => _events = events;

        /// <summary>
        /// Hides the base accessor; this and RawOcx both assume the control has been created.
        /// </summary>
        public new dynamic Ocx => GetOcx()!;

        /// <summary>The raw OCX for non-dynamic work.</summary>
        public object RawOcx => GetOcx()!;

        /// <summary>
        /// Called by AxHost when the control is created; without a live control there is nothing to
        /// subscribe to.
        /// </summary>
        protected override void CreateSink()
        {
            object? ocx = GetOcx();
            if (ocx is null)
            {
                return;
            }
            // Failing to subscribe is survivable: the control still runs.
            try
            {
                _cookie = new ConnectionPointCookie(ocx, _events!, typeof(IMsTscAxEvents));
            }
            catch (Exception)
            {
                _cookie = null;
            }
        }

        /// <summary>
        /// Called by AxHost on teardown; disconnecting the cookie stops callbacks reaching the
        /// sink.
        /// </summary>
        protected override void DetachSink()
        {
            _cookie?.Disconnect();
            _cookie = null;
        }
    }
}
