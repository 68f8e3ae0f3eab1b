/*
 * Hosts a protocol view inside a dock panel that has a status bar along the bottom. The view
 * reports back through ISessionTab, and each report becomes a session phase, a message and a bar
 * state, after which the manager is told of the change. Start resets the session to Connecting and
 * holds back the view's Connect until the layout is loaded and has width. The _closing flag is set
 * by Disconnect, Dispose or a Closed end. Once set, it stops every later start and every later
 * state change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RemoteConnections.Core;

namespace RemoteConnections.Sessions;

/// <summary>A session whose protocol is driven by its view -- terminal, VNC and file sessions.</summary>
public sealed class HostedSession : Session, ISessionTab
{
    readonly DockPanel _layout;
    readonly Border _bar;
    readonly ISessionView _view;

    // Set first on close, so a late retry or a disconnect from the view can't reconnect.
    bool _closing;

    internal HostedSession(SessionManager manager, Main.Location location, Core.Connection connection, Func<ISessionTab, ISessionView> create)
        : base(manager, location, connection)
    {
        _layout = new DockPanel { LastChildFill = true };

        // Docked along the bottom like a notification bar.
        _bar = NewBar();
        DockPanel.SetDock(_bar, System.Windows.Controls.Dock.Bottom);
        _layout.Children.Add(_bar);

        _view = create(this);
        // The bar is added first, so the view is the last child and LastChildFill stretches it
        // over the space the bar leaves.
        _layout.Children.Add(_view.View);
    }

    public override FrameworkElement View => _layout;

    public ISessionView Content => _view;

    /// <summary>
    /// Looked up from the location's library on every read rather than kept.
    /// </summary>
    ConnectionSettings ISessionTab.Settings => Location.Library.Settings(Connection);

    Dispatcher ISessionTab.Dispatcher => _layout.Dispatcher;

    Window ISessionTab.Owner => Manager.Owner;

    internal override void Start()
    {
        Start(askPassword: false);
    }

    /// <summary>
    /// Each attempt clears what a failed one left behind (message, bar, card buttons) before
    /// connecting, and askPassword is passed straight to the view's Connect.
    /// </summary>
    void Start(bool askPassword)
    {
        if (_closing)
        {
            return;
        }

        Phase = SessionPhase.Connecting;
        Message = "";
        _bar.Visibility = Visibility.Collapsed;
        CardButtons = Array.Empty<Button>();
        Manager.RaiseChanged();

        // Never start before the view is actually shown.
        if (_layout.IsLoaded && _layout.ActualWidth > 0)
        {
            _view.Connect(askPassword);
        }
        else
        {
            // The handler removes itself the first time it runs.
            _layout.Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            _layout.Loaded -= OnLoaded;
            // Queued at Loaded priority so the connect runs after the Loaded event has finished
            // dispatching. _closing is checked again because a close can come in between.
            _layout.Dispatcher.BeginInvoke(() =>
            {
                if (!_closing)
                {
                    _view.Connect(askPassword);
                }
            }, DispatcherPriority.Loaded);
        }
    }

    void ISessionTab.Connected()
    {
        OnUi(() =>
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
    }

    void ISessionTab.Ended(SessionEnd end, string message)
    {
        OnUi(() =>
        {
            if (_closing)
            {
                return;
            }

            if (end == SessionEnd.Closed)
            {
                // The protocol window was closed from its own side. Close the session too.
                _closing = true;
                // Queued rather than called inline, so the manager closes the session only after
                // this callback has returned.
                _layout.Dispatcher.BeginInvoke(() => Manager.Close(this));
                return;
            }

            // Closed was handled above, so Refused maps to Refused, Lost maps to Lost, and any
            // other end becomes Failed.
            Phase = end switch
            {
                SessionEnd.Lost => SessionPhase.Lost,
                SessionEnd.Refused => SessionPhase.Refused,
                _ => SessionPhase.Failed,
            };

            // An empty message from the view falls back to the phase's own text; for example, Lost
            // with "" shows Session_Lost.
            Message = message.Length > 0 ? message : Phase switch
            {
                SessionPhase.Refused => Resources.Strings.Session_Refused,
                SessionPhase.Lost => Resources.Strings.Session_Lost,
                _ => Resources.Strings.Session_Failed,
            };

            ShowBar(_bar);
            Manager.RaiseChanged();
        });
    }

    void ISessionTab.Reconnect()
    {
        OnUi(() =>
        {
            // A refused sign-in retries with a password prompt, while Lost or Failed retries
            // plainly. Connecting and Connected do nothing, so a retry can't start a second
            // connect.
            if (Phase == SessionPhase.Refused)
            {
                EnterPassword();
            }
            else if (Phase is SessionPhase.Lost or SessionPhase.Failed)
            {
                Reconnect();
            }
        });
    }

    // ====================================================================
    // Session
    // ====================================================================

    internal override void Disconnect()
    {
        // Set before the view disconnects, so an Ended report caused by this disconnect is dropped
        // instead of showing the bar.
        _closing = true;
        _view.Disconnect();
        Manager.Close(this);
    }

    internal override void Reconnect()
    {
        Start(askPassword: false);
    }

    internal override void EnterPassword()
    {
        Start(askPassword: true);
    }

    internal override void Shown()
    {
        _view.Focus();
    }

    public override void Dispose()
    {
        // As in Disconnect, set first so the view's final reports are ignored while it is torn
        // down.
        _closing = true;
        _view.Disconnect();
        _view.Dispose();
    }
}
