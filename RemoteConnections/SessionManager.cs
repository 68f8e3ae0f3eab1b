/*
 * Keeps the open remote sessions, at most one per connection path, and decides whether opening a
 * connection reuses, restarts or creates a session. Open looks up the path first: a found session
 * gets the latest settings and reconnects or asks for credentials again depending on its phase.
 * Otherwise it builds a HostedSession from a registered view factory, or, for RDP, gathers the
 * user and password (saved or asked for) before making an RdpSession. Adding, removing or
 * switching the active session raises Changed. Session holds the connection, phase and message,
 * runs work on its view's dispatcher, and builds the notification bar whose buttons call
 * Reconnect, EnterPassword or Manager.Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RemoteConnections.Core;
using RemoteConnections.Core.Rdp;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Platform;
using RemoteConnections.Resources;
using RemoteConnections.Sessions;

namespace RemoteConnections
{
    public sealed class SessionManager
    {
        /// <summary>
        /// One instance shared by the whole application.
        /// </summary>
        public static SessionManager Shared { get; } = new();
        private readonly List<Session> _sessions = [];
        /// <summary>
        /// Called once per new RDP session in Open, and only after the credentials are known, so a
        /// cancelled sign-in makes no client.
        /// </summary>
        internal Func<IRdpClient> ClientFactory { get; set; } = () => new ActiveXRdpClient();
        /// <summary>
        /// A new CertificateTrust is built on every read; each is backed by the same JSON file in
        /// the settings folder, so nothing is cached here.
        /// </summary>
        internal static RemoteConnections.Core.Rdp.CertificateTrust CertificateTrust
            => new(Path.Combine(RemoteConnections.Foundation.AppInfo.SettingsFolder, "trusted-certificates.json"));
        /// <summary>
        /// Each probe gives up after ten seconds; the second delegate does the same probe through
        /// the given tunnel host and port.
        /// </summary>
        internal Func<string, int, CancellationToken, Task<ProbeResult>> ProbeCertificate { get; set; }
            = (host, port, cancel) => CertificateProbe.ProbeAsync(host, port, TimeSpan.FromSeconds(10), cancel);
        internal Func<string, int, string, int, CancellationToken, Task<ProbeResult>> ProbeCertificateThrough { get; set; }
            = (host, port, tunnelHost, tunnelPort, cancel) => CertificateProbe.ProbeAsync(host, port, TimeSpan.FromSeconds(10), cancel, tunnelHost, tunnelPort);
        /// <summary>
        /// The shared-drive calls are delegates so they can be replaced; by default they go to
        /// SharedDrive.
        /// </summary>
        internal Func<string, string> AcquireDrive { get; set; } = SharedDrive.Acquire;
        internal Action<string> ReleaseDrive { get; set; } = SharedDrive.Release;
        /// <summary>The window that owns the sign-in dialogs.</summary>
        internal Window Owner { get; set; }

        /// <summary>The list of sessions or the active session changed.</summary>
        public event Action Changed;
        public IReadOnlyList<Session> Sessions => _sessions;

        private Session _active;

        public Session Active
        {
            get => _active;
            set
            {
                // Setting the session that is already active raises no Changed event.
                if (ReferenceEquals(_active, value)) return;
                _active = value;
                Changed?.Invoke();
            }
        }

        internal void RaiseChanged() => Changed?.Invoke();

        /// <summary>
        /// Matches with the library's path comparer, so the comparer's rules decide what counts as
        /// the same path; gives null when no session matches.
        /// </summary>
        public Session Find(string path) => _sessions.FirstOrDefault(s => ConnectionLibrary.PathComparer.Equals(s.Path, path));
        /// <summary>
        /// Only Connecting and Connected map to a state; every other phase, and a path with no
        /// session, gives null.
        /// </summary>
        public SessionState? State(string path) => Find(path)?.Phase switch
        {
            SessionPhase.Connecting => SessionState.Connecting,
            SessionPhase.Connected => SessionState.Connected,
            _ => null
        };
        /// <summary>How many sessions are connecting or connected.</summary>
        public int OpenCount => _sessions.Count(s => s.Phase is SessionPhase.Connecting or SessionPhase.Connected);
        /// <summary>The same, for terminal connections only.</summary>
        public int OpenTerminalCount => _sessions.Count(s => s.Connection.Type.IsTerminal() && s.Phase is SessionPhase.Connecting or SessionPhase.Connected);

        /// <summary>Why a connection type can't be opened: the text for the card, or null when it can.</summary>
        public string Unavailable(ConnectionType type)
        {
            // RDP can be opened only when RdpClasses.Available finds something. Any other type
            // needs a registered view factory, and without one each type gets its own text, with
            // the files text as the fallback.
            if (type == ConnectionType.Rdp)
                return RdpClasses.Available() != null ? null : Strings.Session_NoControl;
            if (SessionViews.Has(type)) return null;
            return type switch
            {
                ConnectionType.Ssh => Strings.Session_SshNotYet,
                ConnectionType.Telnet => Strings.Session_TelnetNotYet,
                ConnectionType.Vnc => Strings.Session_VncNotYet,
                _ => Strings.Session_FilesNotYet
            };
        }

        public void Open(Location location, Connection connection)
        {
            // An existing session is reused instead of opening a second one for the same path;
            // Update first swaps in the current location and connection so a reconnect uses edited
            // settings.
            var existing = Find(connection.Path);
            if (existing != null)
            {
                existing.Update(location, connection);
                // A session that is connecting, connected or lost is only brought to the front.
                Active = existing;
                // A closed or failed session connects again.
                if (existing.Phase is SessionPhase.Closed or SessionPhase.Failed) existing.Reconnect();
                // After a refusal the credentials are asked for again.
                else if (existing.Phase == SessionPhase.Refused) existing.EnterPassword();
                return;
            }
            // A type that can't be opened is silently ignored; the card shows the reason from
            // Unavailable.
            if (Unavailable(connection.Type) != null) return;
            var factory = SessionViews.Find(connection.Type);
            if (factory != null)
            {
                // The session is made active before Start, then Changed is raised again so
                // listeners see the state after Start.
                var hosted = new HostedSession(this, location, connection, factory);
                _sessions.Add(hosted);
                Active = hosted;
                hosted.Start();
                Changed?.Invoke();
                return;
            }
            // The credentials are needed before the client is made: without a saved password, the sign-in is asked for.
            var settings = location.Library.Settings(connection);
            // The password is read only when a key is stored; a missing key or missing stored
            // password opens the sign-in dialog.
            var user = settings.User.Trim();
            var password = settings.HasPasswordKey ? CredentialStore.Password(settings.PasswordKey) : null;
            if (password == null)
            {
                var entered = SignIns.Ask(Owner, connection, settings, user, Strings.SignIn_NoPassword);
                // A cancelled dialog returns null and no session is created.
                if (entered == null) return;
                user = entered.User;
                password = entered.Password;
            }
            var session = new RdpSession(this, location, connection, ClientFactory(), user, password);
            _sessions.Add(session);
            Active = session;
            session.Start();
            Changed?.Invoke();
        }

        public void Show(string path)
        {
            var session = Find(path);
            if (session != null) Active = session;
        }

        public void Disconnect(string path) => Find(path)?.Disconnect();

        internal void Close(Session session)
        {
            // Removing a session that is not in the list does nothing, so closing twice never
            // disposes twice.
            if (!_sessions.Remove(session)) return;
            session.Dispose();
            // The field is cleared directly so that only the single Changed below is raised.
            if (ReferenceEquals(_active, session)) _active = null;
            Changed?.Invoke();
        }

        /// <summary>Closes all sessions.</summary>
        public void CloseAll()
        {
            // Iterates over a copy because Close removes each session from the list.
            foreach (var session in _sessions.ToList()) Close(session);
        }
    }

    /// <summary>A connection's session; it hands out its own view.</summary>
    public abstract class Session : IDisposable
    {
        /// <summary>
        /// Private protected: only derived classes in this assembly can create sessions.
        /// </summary>
        private protected Session(SessionManager manager, Location location, Connection connection)
        {
            Manager = manager;
            Location = location;
            Connection = connection;
        }

        private protected SessionManager Manager { get; }
        public Location Location { get; private set; }
        public Connection Connection { get; private set; }
        public string Path => Connection.Path;
        public string Host => Connection.Host;
        public SessionPhase Phase { get; protected set; }
        /// <summary>The buttons on the session's card.</summary>
        internal IReadOnlyList<System.Windows.Controls.Button> CardButtons { get; private protected set; } = [];
        public string Message { get; protected set; } = "";
        public abstract FrameworkElement View { get; }

        /// <summary>
        /// Path and Host follow automatically because they read from Connection.
        /// </summary>
        internal void Update(Location location, Connection connection)
        {
            Location = location;
            Connection = connection;
        }

        internal abstract void Start();
        internal abstract void Disconnect();
        /// <summary>Connects again.</summary>
        internal abstract void Reconnect();
        /// <summary>Asks for the credentials.</summary>
        internal abstract void EnterPassword();
        /// <summary>Called when the session is shown.</summary>
        internal virtual void Shown() {}
        public abstract void Dispose();

        /// <summary>Runs the action on the view's thread: at once when already there, else queued.</summary>
        private protected void OnUi(Action action)
        {
            // BeginInvoke only queues the action, so a caller off the UI thread does not wait for
            // it to run.
            if (View.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                View.Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>A notification bar for the bottom of a session's view, hidden until <see cref="ShowBar"/> fills it.</summary>
        private protected static Border NewBar()
        {
            // Only the top edge gets a border line, which separates the bar from the view above
            // it.
            var bar = new Border
            {
                Visibility = Visibility.Collapsed,
                Padding = new Thickness(16, 10, 12, 10),
                BorderThickness = new Thickness(0, 1, 0, 0),
            };

            // Resource references rather than fixed brushes, so the colours follow theme changes.
            bar.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
            bar.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
            return bar;
        }

        /// <summary>The notification bar: the reason and, when there's something to do, the way out.</summary>
        private protected void ShowBar(Border bar)
        {
            // Builds the whole content again on each call and replaces the bar's previous child;
            // Phase and Message are read now, so set them before calling.
            var layout = new DockPanel();
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Refused offers entering the password, Lost offers reconnecting, and any other phase
            // offers trying again, which also calls Reconnect.
            if (Phase == SessionPhase.Refused)
            {
                buttons.Children.Add(Button(Resources.Strings.Session_EnterPassword, EnterPassword, accent: true));
            }
            else if (Phase == SessionPhase.Lost)
            {
                buttons.Children.Add(Button(Resources.Strings.Session_Reconnect, Reconnect, accent: true));
            }
            else
            {
                buttons.Children.Add(Button(Resources.Strings.Session_TryAgain, Reconnect, accent: true));
            }

            // Closing the tab is offered in every phase.
            buttons.Children.Add(Button(Resources.Strings.Session_CloseTab, () => Manager.Close(this), accent: false));
            // Buttons dock right and the icon docks left; the text, added last, fills the space
            // left over in the middle.
            DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Right);
            layout.Children.Add(buttons);

            // The icon for a lost connection differs from the one used for every other phase.
            var icon = Foundation.Ui.Glyph(Phase == SessionPhase.Lost ? "\uE871" : "\uE783", 16, null);
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            layout.Children.Add(icon);

            var text = new TextBlock
            {
                Text = Message,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };

            layout.Children.Add(text);

            bar.Child = layout;
            bar.Visibility = Visibility.Visible;

            // The card gets the same button instances as the bar, replaced each time the bar is
            // rebuilt.
            CardButtons = buttons.Children.OfType<Button>().ToList();
        }

        static Button Button(string title, Action click, bool accent)
        {
            // Accent buttons take the PillButton style; the others keep the default button style.
            var button = new Button { Content = title, MinWidth = 100, Margin = new Thickness(4, 0, 4, 0) };

            if (accent)
            {
                button.SetResourceReference(FrameworkElement.StyleProperty, "PillButton");
            }

            button.Click += (_, _) => click();
            return button;
        }
    }
}
