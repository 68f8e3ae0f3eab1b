/*
 * Starts a WPF application that allows only one running copy. A named mutex tells a later launch
 * that a copy is already running; that launch raises a named auto-reset event and exits. The first
 * copy runs a background thread that waits on the event and presents the main window on the
 * dispatcher. Language, theme and accent are applied before any window exists, and then the
 * workspace, main window and settings sync engine are built and started. Quit and Restart share
 * one path that closes sessions, then closes windows on a timer until none is still closing, and
 * shuts down. OnExit releases resources in order and, for a restart, launches the executable
 * again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RemoteConnections.Core;
using RemoteConnections.Direct;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Platform;
using RemoteConnections.Resources;
using RemoteConnections.Sessions;
using RemoteConnections.Settings;
using WinForms = System.Windows.Forms;

namespace RemoteConnections;

public partial class App : Application
{
    /// <summary>
    /// Set in OnStartup and read by the Activated handler and OnExit, so it is null before startup
    /// and on the --quit or second-instance paths.
    /// </summary>
    internal static SettingsSyncEngine? SettingsSync { get; set; }

    private const string InstanceName = "BelsaRel Remote Connections.SingleInstance";
    private const string ShowSignal = "BelsaRel Remote Connections.Show";

    private Mutex? _instance;
    private EventWaitHandle? _show;
    private Workspace? _workspace;
    private MainWindow? _main;
    /// <summary>
    /// Set only by Leave when a restart is requested, and read in OnExit once the mutex has been
    /// released.
    /// </summary>
    private bool _restart;
    private static App? Running => Current as App;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    protected override void OnStartup(StartupEventArgs e)
    {
        AppIdentity.Apply();
        var self = Environment.ProcessPath;
        // Pin stamping runs on the thread pool and is not awaited, so startup never waits for it
        // and its failures go unobserved.
        if (self != null)
            _ = Task.Run(() => AppIdentity.StampPins(AppIdentity.PinnedFolder, self));

        MenuPlacement.UseStandardAlignment();

        ScrollRoom.Install(true);

        // A window that doesn't fit and can't scroll grows instead of clipping.
        WindowFit.Install();

        WinForms.Application.SetUnhandledExceptionMode(WinForms.UnhandledExceptionMode.ThrowException);
        base.OnStartup(e);

        // With --quit this process only asks the running copy to quit, and it exits before it ever
        // creates the mutex.
        if (e.Args.Contains("--quit", StringComparer.OrdinalIgnoreCase))
        {
            DirectApp.QuitRunningCopy();
            Shutdown();
            return;
        }

        // With initiallyOwned true, created is false when another process already made the mutex,
        // which means a copy is running.
        _instance = new Mutex(true, InstanceName, out var created);
        if (!created)
        {
            // Passing -1 lets any process set the foreground window, so the running copy can bring
            // its window forward when it is signalled.
            AllowSetForegroundWindow(-1);
            try { EventWaitHandle.OpenExisting(ShowSignal).Set(); }
            catch (Exception) { }   // already shutting down; nothing to show
            Shutdown();
            return;
        }

        // The first launch publishes the signal the others raise.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
        var show = _show;
        var listener = new Thread(() =>
        {
            try
            {
                // Because the event is auto-reset, each Set wakes exactly one wait. When OnExit
                // disposes the handle, the wait throws ObjectDisposedException, which the catch
                // below absorbs so the thread ends.
                while (show.WaitOne())
                    Dispatcher.BeginInvoke(
                        () =>
                        {
                            // A signal can arrive before the main window is built, in which case
                            // it is ignored.
                            if (_main is { } main)
                                Foundation.WindowHelpers.Present(main);
                        });
            }
            catch (ObjectDisposedException) { }
        })
        { IsBackground = true, Name = "BelsaRel Remote Connections second-instance listener" };
        listener.Start();

        AppLanguage.Apply();   // before any window exists
        ApplyAppearance();      // before any window exists, so none paints the wrong theme
        AppAccent.Install(this);   // after the theme, so its accent matches
        AppIcons.Start();

        DispatcherUnhandledException += OnUnhandledException;

        try { SharedDrive.CleanUp(); }
        catch (IOException) { }

        var preferences = Foundation.Preferences.Shared;
        _workspace = new Workspace(preferences, Dispatcher, Platform.Shell.Recycle, false);
        _main = new MainWindow(_workspace);
        // Shutdown is queued rather than called inside Closed, so the close finishes before the
        // application stops.
        _main.Closed += (_, _) => Dispatcher.BeginInvoke(() => Shutdown());

        preferences.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Foundation.Preferences.Appearance))
                ApplyAppearance();
        };

        // An unset build number reads as -1 and is clamped to 0, so an assembly version of 2.3
        // yields "2.3.0".
        var version = typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0);
        SettingsSync = new SettingsSyncEngine(
            "remote",
            $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}",
            new SyncedPreferences(preferences),
            new SyncState(preferences),
            null);
        SettingsSyncSection.Follow(preferences, SettingsSync);
        SettingsSync.Start();
        // Synced settings are read again each time the application is activated.
        Activated += (_, _) => SettingsSync?.Read();
        _main.Show();
        DirectApp.Start(() => false, e.Args.Contains("--install-update-now", StringComparer.OrdinalIgnoreCase));
    }

    internal void ApplyAppearance()
    {
        // Any value other than "light" or "dark" follows the system theme and leaves Forced null.
        ThemeMode = Foundation.Preferences.Shared.Appearance switch
        {
            "light" => ThemeMode.Light,
            "dark" => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
        Foundation.AppTheme.Forced = Foundation.Preferences.Shared.Appearance switch
        {
            "light" => false,
            "dark" => true,
            _ => null,
        };
        Foundation.AppTheme.RaiseChanged();
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        // Marking the exception handled keeps the application running, and the dialog waits until
        // no window is mid-close.
        e.Handled = true;
        WindowClosing.WhenNoneClosing(() =>
            MessageDialog.Show(
                string.Format(CultureInfo.CurrentCulture, Strings.Error_Unexpected, e.Exception.Message),
                AppInfo.Name,
                MessageBoxButton.OK, MessageBoxImage.Error));
    }

    private static void Log(Exception error)
    {
        try
        {
            var folder = AppInfo.LocalFolder;
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "errors.txt");
            // Each entry takes one line with an invariant timestamp, and every failure is
            // swallowed so logging can never throw.
            File.AppendAllText(file,
                $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {error}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DirectApp.Stop();
        // The engine is flushed before it is disposed so pending settings are written. Sessions
        // close before the workspace is disposed, and the mutex goes last before any relaunch.
        SettingsSync?.Flush();
        SettingsSync?.Dispose();
        SessionManager.Shared.CloseAll();
        _workspace?.Dispose();
        _show?.Dispose();
        _instance?.Dispose();
        if (_restart && Environment.ProcessPath is { } self)
        {
            // Started after the mutex is released, so the new copy isn't taken for a second instance.
            try { Process.Start(self); } catch (Exception) { /* the user can reopen it */ }
        }
        base.OnExit(e);
    }

    internal static bool ConfirmDisconnect(Window? owner)
    {
        var count = SessionManager.Shared.OpenCount;
        // With no open sessions, nothing is asked and the disconnect counts as confirmed.
        if (count == 0)
            return true;
        var message = count == 1
            ? Strings.Quit_One
            : string.Format(CultureInfo.CurrentCulture, Strings.Quit_Many, count);
        var note = SessionManager.Shared.OpenTerminalCount > 0 ? Strings.Quit_NoteTerminals : Strings.Quit_Note;
        // Only the Quit button proceeds; Cancel or dismissing the dialog returns false and leaves
        // sessions open.
        if (MessageDialog.Ask(WindowClosing.Owner(owner), message, note,
                MessageBoxImage.Question, MessageBoxResult.OK,
                new[]
                {
                    (Strings.Quit_Button, MessageBoxResult.OK),
                    (Strings.Dialog_Cancel, MessageBoxResult.Cancel),
                }) != MessageBoxResult.OK)
            return false;
        SessionManager.Shared.CloseAll();
        return true;
    }

    /// <summary>
    /// Unlike Restart, Quit closes sessions without asking for confirmation.
    /// </summary>
    public static void Quit() => Leave(restart: false);

    public static void Restart(Window? owner = null)
    {
        if (!ConfirmDisconnect(owner))
            return;
        Leave(restart: true);
    }

    private static void Leave(bool restart)
    {
        // The Quitting flag turns every later Quit or Restart into a no-op.
        if (WindowClosing.Quitting || Current is not { } application)
            return;
        WindowClosing.Quitting = true;
        if (restart && Running is { } self)
            self._restart = true;   // launched in OnExit, after the mutex is released

        try { SessionManager.Shared.CloseAll(); }
        catch (Exception error) { Log(error); }

        // Windows get at most ten seconds to finish closing before shutdown is forced.
        var until = DateTime.UtcNow.AddSeconds(10);
        var step = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, application.Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(30) };
        step.Tick += (_, _) =>
        {
            var working = false;
            try
            {
                // The collection is copied first because closing a window changes
                // application.Windows during the loop.
                foreach (var window in application.Windows.OfType<Window>().ToList())
                    WindowClosing.CloseSafely(window);
                // The timer keeps ticking while any window is still closing and the deadline has
                // not passed. A window still closing after ten seconds does not prevent shutdown.
                working = application.Windows.OfType<Window>().Any(WindowClosing.IsClosing)
                    && DateTime.UtcNow < until;
            }
            catch (Exception error) { Log(error); }
            finally
            {
                if (!working)
                {
                    step.Stop();
                    try { application.Shutdown(); }
                    catch (Exception error) { Log(error); Environment.Exit(0); }
                }
            }
        };
        step.Start();
    }
}
