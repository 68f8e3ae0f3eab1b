using System.IO;
using System.Windows;
using System.Windows.Input;
using RemoteConnections.Core;
using RemoteConnections.Sessions;

namespace RemoteConnections.Files;

/// <summary>One file browser tab; it passes the changes of the <see cref="FileBrowserModel"/>'s state on to the tab.</summary>
public sealed class FileSessionView : ISessionView, IDisposable
{
    readonly ISessionTab _tab;
    readonly FileBrowserModel _model;
    readonly FileBrowserView _view;
    readonly DialogJumpPrompts _jumpPrompts;
    FileBrowserModel.Phases _reported;
    bool _stopped;

    /// <summary>Where downloaded items go: the Downloads folder. Only tests replace it.</summary>
    internal static Func<string>? DownloadsFolder { get; set; }

    /// <summary>What [Show in folder] opens. Only tests replace it.</summary>
    internal static Action<string>? Reveal { get; set; }

    /// <summary>Where the engine for a server is chosen. Only tests set a fake one.</summary>
    internal static Func<FileServer, IFileEngine>? Engines { get; set; }

    public FileSessionView(ISessionTab tab)
    {
        _tab = tab;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _jumpPrompts = new DialogJumpPrompts(() => tab.Owner, tab.Dispatcher);
        _model = new FileBrowserModel(
            server => Engines?.Invoke(server)
                      ?? FileEngines.Create(server, RemoteConnections.Core.Terminal.KnownHosts.ForUser(), home,
                          _jumpPrompts))
        {
            DownloadsFolder = DownloadsFolder ?? (() =>
                RemoteConnections.Foundation.KnownFolders.Downloads
                ?? Path.Combine(home, "Downloads")),
            Reveal = Reveal ?? (path =>
                RemoteConnections.Platform.Shell.ShowInExplorer([path])),
        };
        _view = new FileBrowserView(_model, () => tab.Owner, () => tab.Connection);
        _model.Changed += OnChanged;
    }

    public FrameworkElement View => _view;
    internal FileBrowserModel Model => _model;
    /// <summary>Needed only by tests, to press [Cancel] on a stalled transfer.</summary>
    internal FileBrowserView Browser => _view;

    public void Connect(bool askPassword)
    {
        // A new Connect clears the stop left by an earlier Disconnect, so that its phases reach
        // the tab again.
        _stopped = false;
        var settings = _tab.Settings;
        // The shown name comes from the tab's connection, not from the settings.
        var server = FileServer.From(settings) with { Name = _tab.Connection.Name };
        var route = JumpRoutes.For(_tab.Connection, settings);
        if (route.Problem.HasValue)
        {
            // Clears any earlier session before the tab is told that the route failed.
            _model.Disconnect();
            _tab.Ended(SessionEnd.Failed, JumpTexts.Problem(route));
            return;
        }
        server = server with { Hops = route.Hops };
        string? secret;
        if (askPassword)
        {
            var asked = SignIns.Ask(_tab.Owner, _tab.Connection, settings, server.User,
                RemoteConnections.Resources.Strings.SignIn_Refused);
            // A cancelled sign-in closes the connection and ends the tab.
            if (asked is null)
            {
                _stopped = true;
                _model.Disconnect();
                _tab.Ended(SessionEnd.SignedOut, FileStrings.SignInCancelled);
                return;
            }
            server = server with { User = asked.User };
            secret = asked.Password;
        }
        else
        {
            // With no host, or with no user for a protocol other than FTP, no stored password
            // is read and secret stays null.
            secret = server.Host.Length > 0 && (server.User.Length > 0 || server.Protocol is ConnectionType.Ftp)
                ? RemoteConnections.Platform.CredentialStore.Password(server.PasswordKey)
                : null;
        }
        // Signing in again after a lost connection returns to the place shown now.
        string? resumeAt = _model.Phase is FileBrowserModel.Phases.Failed
            && _model.Failure?.Problem == FileProblem.ConnectionLost
            ? _model.Path : null;
        // Set before ConnectAsync so a Changed raised during the call that reports Connecting is
        // not passed on. Report only speaks when the phase differs from this value.
        _reported = FileBrowserModel.Phases.Connecting;
        _model.ConnectAsync(server, secret, resumeAt);
    }

    void OnChanged()
    {
        // Changed may be raised off the UI thread, and the tab is only touched on its dispatcher.
        // On the UI thread the report runs at once so that it stays in order with the caller.
        if (_tab.Dispatcher.CheckAccess())
        {
            Report();
            return;
        }
        _tab.Dispatcher.BeginInvoke(Report);
    }

    /// <summary>Tells the tab only when the state changes; after a stop it tells nothing.</summary>
    void Report()
    {
        // _stopped keeps reports from reaching the tab after Disconnect, Dispose or a cancelled
        // sign-in, so the tab is not told Ended a second time.
        if (_stopped || _model.Phase == _reported)
            return;
        _reported = _model.Phase;
        switch (_model.Phase)
        {
            case FileBrowserModel.Phases.Ready:
                _tab.Connected();
                break;
            case FileBrowserModel.Phases.Failed:
                if (_model.Failure is { Problem: FileProblem.Cancelled })
                {
                    // A connection the user cancelled is not kept; to go on, the user signs in again.
                    _stopped = true;
                    _model.Disconnect();
                    // No text is given because the cancel was the user's own act.
                    _tab.Ended(SessionEnd.SignedOut, "");
                }
                else if (_model.Failure is { } error)
                {
                    // A refusal and a lost connection are told apart from other failures.
                    var ended = error.Problem switch
                    {
                        FileProblem.NeedsPassword => SessionEnd.Refused,
                        FileProblem.ConnectionLost => SessionEnd.Lost,
                        _ => SessionEnd.Failed,
                    };
                    // Host is empty when no server is known yet, and Describe then gets an empty
                    // host.
                    _tab.Ended(ended, FileStrings.Describe(error, _model.Server?.Host ?? ""));
                }
                break;
        }
    }

    public void Disconnect()
    {
        _stopped = true;
        _model.Disconnect();
    }

    public void Focus()
    {
        if (_model.Phase == FileBrowserModel.Phases.Ready)
            Keyboard.Focus(_view.List);
    }

    public void Dispose()
    {
        // Report calls still queued on the dispatcher can run after this. Setting _stopped first
        // makes them return.
        _stopped = true;
        _model.Changed -= OnChanged;
        _model.Dispose();
    }
}
