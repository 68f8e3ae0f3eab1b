using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RemoteConnections.Foundation;

/// <summary>
/// Puts the vertical scroll bar outside the scrolling area.
/// </summary>
/// <remarks>
/// Where a <c>ScrollViewer</c>'s template lets the content span the scroll bar's auto-sized column,
/// the span is cut back so the bar keeps a column of its own. The adjustment is applied when a
/// viewer loads and again whenever it scrolls or its extent changes.
/// </remarks>
internal static class ScrollRoom
{
    /// <summary>
    /// Class handlers cannot be removed, so a second registration would run every adjustment twice.
    /// </summary>
    private static bool s_installed;

    /// <summary>
    /// Installs the adjustments for every <c>ScrollViewer</c> in the program.
    /// </summary>
    /// <param name="focusRoom">
    /// Whether a focused element is brought into view with room around it.
    /// </param>
    public static void Install(bool focusRoom = true)
    {
        if (s_installed) return;
        s_installed = true;
        EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((ScrollViewer)sender)));
        EventManager.RegisterClassHandler(typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((sender, _) => Apply((ScrollViewer)sender)), handledEventsToo: true);
        if (focusRoom)
        {
            EventManager.RegisterClassHandler(typeof(FrameworkElement),
                FrameworkElement.RequestBringIntoViewEvent,
                new RequestBringIntoViewEventHandler(OnRequestBringIntoView));
        }
    }

    /// <summary>The clear space kept between a brought-in element and the viewport edge.</summary>
    internal const double FocusRoom = 4;

    /// <summary>
    /// Widens an element's request to be brought into view as a whole by <see cref="FocusRoom"/> on
    /// every side, so it never ends up flush against the edge of its scrolling area.
    /// </summary>
    private static void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Only the element's own whole-element request is widened; requests bubbling from children
        // or naming a specific rect pass unchanged.
        if (!ReferenceEquals(sender, e.OriginalSource)
            || sender is not FrameworkElement element || !e.TargetRect.IsEmpty)
        {
            return;
        }
        // An element not yet laid out has no size to widen, and a viewer asking for itself is left
        // alone.
        if (element is ScrollViewer
            || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return;
        }
        var viewer = FindViewer(element);
        if (viewer is null || viewer.CanContentScroll)
        {
            return; // item-based scrolling computes the item's rect itself
        }
        // Handled stops the original request; the widened one is raised anew, and its non-empty
        // rect makes this handler ignore it.
        e.Handled = true;
        element.BringIntoView(new Rect(
            -FocusRoom, -FocusRoom,
            element.ActualWidth + 2 * FocusRoom, element.ActualHeight + 2 * FocusRoom));
    }

    /// <summary>The innermost <c>ScrollViewer</c> above <paramref name="element"/>.</summary>
    private static ScrollViewer? FindViewer(DependencyObject? element)
    {
        for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer viewer) return viewer;
        }
        return null;
    }

    /// <returns>Whether the content's span was cut back to leave the scroll bar its own column.</returns>
    internal static bool Apply(ScrollViewer viewer)
    {
        var presenter = viewer.Template?.FindName("PART_ScrollContentPresenter", viewer) as FrameworkElement;
        if (presenter is null) return false;
        if (viewer.Template.FindName("PART_VerticalScrollBar", viewer) is not FrameworkElement bar) return false;
        var cell = presenter;
        // Climbs from the presenter to its ancestor that sits directly in the grid holding the
        // scroll bar, since templates may wrap the presenter.
        while (VisualTreeHelper.GetParent(cell) is FrameworkElement above
               && !ReferenceEquals(above, viewer)
               && !ReferenceEquals(above, VisualTreeHelper.GetParent(bar))) cell = above;
        if (VisualTreeHelper.GetParent(cell) is not Grid grid) return false;
        if (!ReferenceEquals(grid, VisualTreeHelper.GetParent(bar))) return false;

        var barColumn = Grid.GetColumn(bar);
        // Only an auto-sized bar column is cut out; a fixed or star column is left to the
        // template.
        if (grid.ColumnDefinitions.Count <= barColumn || !grid.ColumnDefinitions[barColumn].Width.IsAuto)
            return false;
        var presenterColumn = Grid.GetColumn(cell);
        // Nothing changes unless the content starts left of the bar and its span reaches into the
        // bar's column.
        if (presenterColumn >= barColumn || presenterColumn + Grid.GetColumnSpan(cell) <= barColumn) return false;
        // The span ends just before the bar: starting at column 0 with the bar in column 1, the
        // span becomes 1.
        cell.SetValue(Grid.ColumnSpanProperty, barColumn - presenterColumn);
        return true;
    }
}
