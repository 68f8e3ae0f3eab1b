using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace RemoteConnections.Foundation;

/// <summary>Reads whether windows are closing and shows or defers around that.</summary>
internal static class WindowClosing
{
    // The closing state has no public surface; the read is confined here.
    static readonly FieldInfo? Closing =
        typeof(Window).GetField("_isClosing", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Both fields are looked up by name; if either is missing, every read returns false and
    /// Supported says so.
    /// </summary>
    static readonly FieldInfo? Disposed =
        typeof(Window).GetField("_disposed", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>Whether the close read is available.</summary>
    public static bool Supported => Closing is not null && Disposed is not null;

    public static bool IsClosingOrClosed(Window window)
        => Closing?.GetValue(window) is true || Disposed?.GetValue(window) is true;

    /// <summary>
    /// Closing means the close is under way but the window is not yet disposed.
    /// </summary>
    public static bool IsClosing(Window window)
        => Closing?.GetValue(window) is true && Disposed?.GetValue(window) is not true;

    public static bool IsClosed(Window window)
        => Disposed?.GetValue(window) is true;

    /// <summary>Closes the window unless it is already closing or closed.</summary>
    public static void CloseSafely(Window window)
    {
        if (!IsClosingOrClosed(window)) window.Close();
    }

    /// <summary>Set while the application quits; <see cref="ShowSingle"/> then shows nothing.</summary>
    public static bool Quitting { get; set; }

    /// <summary>The owner to pass, or null when there is none worth naming.</summary>
    public static Window? Owner(Window? window) =>
        window is not null && window.IsVisible && !IsClosingOrClosed(window) ? window : null;

    /// <summary>
    /// Exactly one window of a kind; while the open one is closing, waits for
    /// the close to complete and then presents again. <paramref name="present"/>
    /// does the showing.
    /// </summary>
    public static void ShowSingle<T>(Func<T?> current, Func<T> make, Action<T> present)
        where T : Window
    {
        if (Quitting) return;
        var open = current();
        // A disposed window cannot be shown again, so it is treated as absent and a new one is
        // made.
        if (open is not null && IsClosed(open)) open = null;
        if (open is null) { present(make()); return; }
        if (!IsClosing(open)) { present(open); return; }

        // Polls every 50 ms at Background priority, so the close finishes before the window is
        // shown again or replaced.
        var wait = new DispatcherTimer(DispatcherPriority.Background, open.Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(50) };
        wait.Tick += (_, _) =>
        {
            // Stops once the slot holds another window or the close has ended, then starts over so
            // the result follows the new state.
            if (!ReferenceEquals(current(), open) || !IsClosing(open))
            { wait.Stop(); ShowSingle(current, make, present); }
        };
        wait.Start();
    }

    /// <summary>Every open window of the application.</summary>
    internal static Func<IEnumerable<Window>> Windows { get; set; } =
        () => Application.Current?.Windows.OfType<Window>().ToList() ?? [];

    /// <summary>Runs once no window of the application is closing, deferring while one is.</summary>
    public static void WhenNoneClosing(Action action)
    {
        var app = Application.Current;
        var dispatcher = app?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // Calls from other threads are moved onto the application's dispatcher before windows are
        // inspected.
        if (!dispatcher.CheckAccess())
        { dispatcher.BeginInvoke(() => WhenNoneClosing(action)); return; }

        // Runs at once when no window is closing; otherwise polls every 50 ms until none is.
        if (!Windows().Any(IsClosing)) { action(); return; }

        var wait = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        { Interval = TimeSpan.FromMilliseconds(50) };
        wait.Tick += (_, _) =>
        {
            if (!Windows().Any(IsClosing))
            { wait.Stop(); action(); }
        };
        wait.Start();
    }
}
