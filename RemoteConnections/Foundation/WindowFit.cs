using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RemoteConnections.Foundation;

/// <summary>Windows whose content is taller than they are.</summary>
internal static class WindowFit
{
    /// <summary>
    /// Every window, once loaded, grows to show content that doesn't fit and can't scroll, up to
    /// the work area, instead of clipping it.
    /// </summary>
    public static void Install() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Fit((Window)sender)));

    private static void Fit(Window window)
    {
        // A window sized to its content, or whose content scrolls, never clips; measured without a
        // height, a scroller inside would ask for all it holds.
        if (window.SizeToContent == SizeToContent.WidthAndHeight || window.Content is not FrameworkElement content
            || content is ScrollViewer || Scrolls(content))
            return;
        content.Measure(new Size(content.ActualWidth, double.PositiveInfinity));
        double missing = content.DesiredSize.Height - content.ActualHeight;
        if (missing < 1) return;
        window.Height = Math.Min(window.ActualHeight + missing, SystemParameters.WorkArea.Height);
        if (window.Top + window.Height > SystemParameters.WorkArea.Bottom)
            window.Top = Math.Max(SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Bottom - window.Height);
    }

    /// <summary>Whether a scroller inside already scrolls what doesn't fit.</summary>
    private static bool Scrolls(DependencyObject element)
    {
        if (element is ScrollViewer { ScrollableHeight: > 0 }) return true;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            if (Scrolls(VisualTreeHelper.GetChild(element, i))) return true;
        return false;
    }
}
