using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteConnections.Foundation;

namespace RemoteConnections.Direct;

using Strings = RemoteConnections.Resources.Strings;

/// <summary>The direct-download edition's work: the update check, the installation count, reviews, the
/// installer's signal to quit, and the Help menu.</summary>
public static class DirectApp
{
    /// <summary>
    /// Requests time out after 20 s. Responses larger than 1 &lt;&lt; 20 = 1,048,576 bytes fail
    /// instead of being buffered.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1 << 20 };
    static readonly CancellationTokenSource Stopping = new();
    public const string QuitSignal = "BelsaRel Remote Connections.Quit";
    static readonly bool CountsInstallations = true;

    /// <summary>The update notices; set once <see cref="Start"/> has run.</summary>
    public static UpdateNotifier? Updates { get; internal set; }
    /// <summary>The installation count; set once <see cref="Start"/> has run.</summary>
    public static InstallCounter? Installs { get; internal set; }
    /// <summary>Where reviews are sent; set once <see cref="Start"/> has run.</summary>
    public static Reviewer? Reviews { get; internal set; }

    /// <summary>Starts the update check and the installation count, and waits for the installer's signal to quit.</summary>
    public static void Start(Func<bool> isBusy, bool installUpdateNow = false)
    {
        Updates = new UpdateNotifier(new UpdateChecker(Http), isBusy) { InstallsAtOnce = installUpdateNow };
        Installs = new InstallCounter(Http, new InstallCountSettings());
        Reviews = new Reviewer(new ReviewSender(ReviewSender.CreateClient()), new ReviewSettings(),
            "remote");
        Updates.Start(Stopping.Token);
        CountInstallationDaily();
        ListenForInstaller();
    }

    public static void Stop()
    {
        // Ends the hourly counting loop and update checks tied to this token, and closes the
        // installer wait handle.
        Stopping.Cancel();
        s_quit?.Dispose();
    }

    /// <summary>From a minute after start, hourly, checks whether the count is due and sends it; a failure waits for the next round.</summary>
    static async void CountInstallationDaily()
    {
        // This is async void, so every exception is caught inside. Other failures in one round
        // leave the next hourly round to retry.
        if (!CountsInstallations)
            return;
        try
        {
            // The first check waits 60 s. Stop cancels the token, and the
            // OperationCanceledException it raises ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(60), Stopping.Token);
            while (!Stopping.IsCancellationRequested)
            {
                try
                {
                    if (Installs is { } counter)
                        await counter.SendIfDueAsync(UpdateNotifier.CurrentVersion,
                            ThisPC.WindowsVersion, Stopping.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                }
                await Task.Delay(TimeSpan.FromHours(1), Stopping.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Signals a running copy to quit and waits up to ten seconds for copies started from the same
    /// executable in the same session to end. Does nothing when no copy listens for the signal.</summary>
    public static void QuitRunningCopy()
    {
        using var current = Process.GetCurrentProcess();
        try
        {
            // OpenExisting throws when no running copy created the event. The return then means no
            // copy is listening and nothing is waited for.
            using var signal = EventWaitHandle.OpenExisting(QuitSignal);
            signal.Set();
        }
        catch (Exception)
        {
            return;
        }
        foreach (var old in Process.GetProcessesByName(current.ProcessName))
        {
            using (old)
            {
                try
                {
                    // Skips this process itself and copies in other sessions.
                    if (old.Id == current.Id || old.SessionId != current.SessionId)
                        continue;
                    // Only a copy started from the same executable path is waited for, for at most
                    // 10000 ms per copy. MainModule can throw for processes that cannot be read,
                    // and the catch skips them.
                    if (string.Equals(old.MainModule?.FileName, Environment.ProcessPath,
                            StringComparison.OrdinalIgnoreCase))
                        old.WaitForExit(10000);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>Ends the app on the installer's signal.</summary>
    internal static void QuitForInstaller() => App.Quit();

    /// <summary>Adds the update, review and feature suggestion items to the Help menu.</summary>
    internal static void HelpItems(
        ItemCollection items,
        bool updateAvailable,
        bool reviewSent,
        Action showUpdate,
        Action checkForUpdates,
        Action showReview)
    {
        if (updateAvailable)
            items.Add(Ui.MenuItem(Strings.Tray_UpdateAvailable, showUpdate));
        items.Add(Ui.MenuItem(Strings.Tray_CheckForUpdates, checkForUpdates));
        items.Add(Ui.MenuItem(reviewSent ? Strings.Review_Sent : Strings.Review_Write, showReview,
            enabled: !reviewSent));
        items.Add(Ui.MenuItem(Strings.Idea_Suggest, InstallationIdSettings.SuggestFeature));
    }

    /// <summary>Fills the Help menu, and builds it again each time it opens.</summary>
    internal static void FillHelpMenu(MenuItem help, Action showAbout)
    {
        void Fill()
        {
            help.Items.Clear();
            help.Items.Add(Ui.MenuItem(string.Format(CultureInfo.CurrentCulture,
                Strings.Help_AppHelp, AppInfo.Name),
                () => ThisPC.Open(new Uri(RemoteConnections.Core.Website.Url(
                    RemoteConnections.Core.Website.Page.Manual, CultureInfo.CurrentUICulture))),
                enabled: true));
            help.Items.Add(new Separator());
            // Rebuilt on each open so that update availability and the review state show their
            // current values.
            HelpItems(help.Items, Updates?.Available is not null,
                Preferences.Shared.ReviewSent,
                () => Updates?.Show(),
                () => Updates?.CheckFromMenu(),
                ReviewWindow.ShowSingle);
            help.Items.Add(new Separator());
            help.Items.Add(Ui.MenuItem(string.Format(CultureInfo.CurrentCulture, Strings.About_Title,
                AppInfo.Name), showAbout));
        }

        Fill();
        help.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened also bubbles up from nested submenus. The menu is rebuilt only when
            // help itself opens.
            if (!ReferenceEquals(e.OriginalSource, help))
                return;
            Fill();
        };
    }

    /// <summary>Waits on a background thread for the installer's signal to quit.</summary>
    static void ListenForInstaller()
    {
        try
        {
            // If the event cannot be created, no listener runs and the installer's signal goes
            // unheard. With AutoReset, one Set wakes one waiter.
            s_quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignal);
        }
        catch (Exception)
        {
            return;
        }
        // Read on the calling thread, because the background thread needs this dispatcher to quit
        // on the UI thread.
        var app = Application.Current;
        var quit = s_quit;
        var thread = new Thread(() =>
        {
            try
            {
                // Waits with no timeout. Disposing the handle in Stop can raise
                // ObjectDisposedException, which ends the thread quietly.
                if (quit.WaitOne())
                    app.Dispatcher.BeginInvoke(QuitForInstaller);
            }
            catch (ObjectDisposedException)
            {
            }
        });
        // A background thread, so a wait that never ends does not keep the process alive.
        thread.IsBackground = true;
        thread.Name = "BelsaRel Remote Connections installer listener";
        thread.Start();
    }
    static EventWaitHandle? s_quit;
}

/// <summary>A notice window with the logo, a heading, a text and a row of buttons.</summary>
public sealed class AlertDialog : Window
{
    int _result;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Choice from running inside the Closed
    /// handler.
    /// </summary>
    readonly TaskCompletionSource<int> _choice = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Button number <paramref name="cancel"/> of <paramref name="buttons"/> is the <see cref="Choice"/>
    /// when the window is closed without pressing a button.</summary>
    public AlertDialog(
        string heading, string text, IReadOnlyList<string> buttons, int cancel, int defaultButton = 0)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = AppInfo.Name;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Closing the window without pressing a button gives the cancel index.
        _result = cancel;

        var root = new Grid { Margin = new Thickness(24, 22, 24, 22) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(new Image
        {
            Source = AppIcons.Logo,
            Width = 52,
            Height = 52,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 18, 0),
        });
        var copy = new StackPanel { MaxWidth = 420, MinWidth = 280 };
        copy.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        copy.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        Grid.SetColumn(copy, 1);
        root.Children.Add(copy);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Count; i++)
        {
            var index = i;
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultButton,
                IsCancel = i == cancel,
            };
            // The default button takes the accent look unless it is the cancel button.
            if (i == defaultButton && i != cancel
                && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
                button.Style = accent;
            button.Click += (_, _) =>
            {
                _result = index;
                RemoteConnections.Foundation.WindowClosing.CloseSafely(this);
            };
            actions.Children.Add(button);
        }
        var footer = new Border
        {
            Child = actions,
            Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        var stack = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(footer, Dock.Bottom);
        stack.Children.Add(footer);
        stack.Children.Add(root);
        Content = stack;
        // Closed happens once, so the result is set once, to the last button pressed or to the
        // cancel index.
        Closed += (_, _) => _choice.TrySetResult(_result);
    }

    /// <summary>The number of the button pressed, once the window has closed.</summary>
    public Task<int> Choice => _choice.Task;

    /// <summary>Shows the window and returns <see cref="Choice"/> without waiting for the answer. With no owner it stays on top.</summary>
    public Task<int> Present(Window? owner = null)
    {
        RemoteConnections.Foundation.Headless.Check(Title);
        // With no owner passed, the main window is the owner unless it is minimized.
        owner ??= Application.Current?.MainWindow is { WindowState: not WindowState.Minimized } main
            ? main : null;
        var attached = RemoteConnections.Foundation.WindowClosing.Owner(owner);
        if (attached is not null)
        {
            Owner = attached;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // With no owner, the window is made topmost and shown in the taskbar so that it is not
            // lost behind other windows.
            Topmost = true;
            ShowInTaskbar = true;
        }
        Show();
        Activate();
        return Choice;
    }

    /// <summary>Unless it is closed, restores the window from minimized and brings it to the front.</summary>
    public void BringToFront()
    {
        // A closing or closed window cannot be shown again, so it is left alone.
        if (RemoteConnections.Foundation.WindowClosing.IsClosingOrClosed(this))
            return;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
    }
}

/// <summary>Keeps the installation count's settings in the shared preferences.</summary>
internal sealed class InstallCountSettings : IInstallCountSettings
{
    public bool Enabled => RemoteConnections.Foundation.Preferences.Shared.CountInstallation;
    public string Install
    {
        get => RemoteConnections.Foundation.Preferences.Shared.InstallId;
        set => RemoteConnections.Foundation.Preferences.Shared.InstallId = value;
    }
    public string LastSentDay
    {
        get => RemoteConnections.Foundation.Preferences.Shared.LastInstallCount;
        set => RemoteConnections.Foundation.Preferences.Shared.LastInstallCount = value;
    }
}

/// <summary>Keeps the review settings and draft in the shared preferences.</summary>
internal sealed class ReviewSettings : IReviewSettings
{
    public string Install
    {
        get => Preferences.Shared.InstallId;
        set => Preferences.Shared.InstallId = value;
    }
    public bool ReviewSent
    {
        get => Preferences.Shared.ReviewSent;
        set => Preferences.Shared.ReviewSent = value;
    }
    public ReviewDraft? Draft
    {
        get => Preferences.Shared.ReviewDraft;
        set => Preferences.Shared.ReviewDraft = value;
    }
}
