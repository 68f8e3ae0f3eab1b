using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteConnections.Foundation;
using RemoteConnections.Main;

namespace RemoteConnections.Settings;

/// <summary>
/// The window Settings opens in.
/// </summary>
public sealed class SettingsWindow : Window
{
    public const double StartWidth = 880;
    public const double StartHeight = 640;
    public const double MinimumWidth = 720;
    public const double MinimumHeight = 420;

    // One per thread: the slot is what makes a second request reuse this window instead
    // of opening another.
    [ThreadStatic] private static SettingsWindow? t_shared;

    /// <summary>The window this thread has open, or null.</summary>
    internal static SettingsWindow? Current
    {
        get
        {
            SettingsWindow? window = t_shared;
            // A window that is closing counts as none, so a fresh one opens instead of reusing it.
            return window is not null && !WindowClosing.IsClosingOrClosed(window) ? window : null;
        }
    }

    /// <summary>The list the window is showing alongside it.</summary>
    internal MainWindow Main { get; }

    /// <summary>The pages: the one panel in the window, and the ways into it.</summary>
    internal SettingsPages Pages { get; }

    /// <summary>
    /// Opens Settings. One window per thread, brought forward rather than doubled up;
    /// asking again for another section or user changes the page, not the window.
    /// </summary>
    internal static SettingsWindow ShowSingle(MainWindow main, SettingsSection? section, string? user)
    {
        SettingsWindow? existing = Current;
        // A window showing a different main window is closed rather than reused, because its pages
        // were built on that window's workspace.
        if (existing is not null && !ReferenceEquals(existing.Main, main))
            existing.Close();
        // This is read again after the Close above, which makes Current null.
        SettingsWindow? window = Current;
        if (window is null)
        {
            // Reread before the first page is read out: another machine may have changed
            // a synced setting since this opened.
            App.SettingsSync?.Read();
            window = new SettingsWindow(main);
            // The slot is set before pages are selected, so a request made meanwhile finds this
            // window.
            t_shared = window;
            SettingsPlacement.Place(window, main);                 // over the main window
        }
        // A null section selects the default value of SettingsSection.
        window.Pages.Select(section.GetValueOrDefault());
        if (user is not null)
            window.Pages.ChooseUser(user);
        // Present brings a window that is already open to the front.
        WindowHelpers.Present(window);
        // Focus is posted at Input priority so it runs after the pending layout and render work
        // for the shown window.
        window.Dispatcher.BeginInvoke(window.Pages.Panel.FocusSections,
            System.Windows.Threading.DispatcherPriority.Input);
        return window;
    }

    /// <param name="main">The list the window is showing alongside, for the server page.</param>
    private SettingsWindow(MainWindow main)
    {
        Main = main;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = RemoteConnections.Resources.Strings.Settings_WindowTitle;
        Width = StartWidth;
        Height = StartHeight;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;

        Pages = new SettingsPages(this, main.Workspace);
        var settings = Pages.Panel;
        settings.CloseRequested += () => WindowClosing.CloseSafely(this);
        // Tab and Ctrl+Tab cycle within the panel.
        KeyboardNavigation.SetTabNavigation(settings, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(settings, KeyboardNavigationMode.Cycle);
        Content = settings;

        // Ctrl+W closes the window.
        InputBindings.Add(new KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), Key.W, ModifierKeys.Control));

        // Closing commits what is typed in the focused text box.
        Closing += (_, __) =>
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        Closed += (_, __) =>
        {
            Pages.Detach();
            // The main window no longer holds this one once it is closed.
            main.Closed -= CloseWithMain;
            // The slot is cleared only while it still points here, so a late Closed from an older
            // window cannot clear a newer one.
            if (ReferenceEquals(t_shared, this))
                t_shared = null;
        };
        void CloseWithMain(object? sender, EventArgs e)
        {
            // Settings closes with its main window unless it is already closing.
            if (!WindowClosing.IsClosingOrClosed(this))
                Close();
        }
        main.Closed += CloseWithMain;
    }

    private sealed class Command : ICommand
    {
        private readonly Action _action;
        public Command(Action action) => _action = action;
        /// <summary>
        /// CanExecute is always true, so the event is never raised and keeps no handlers.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _action();
    }
}
