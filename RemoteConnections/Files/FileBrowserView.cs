/*
 * Builds a WPF file browser on top of a FileBrowserModel. The model's Changed, TransfersChanged
 * and Problem events are marshalled onto the UI thread through OnUi. Refresh then copies the
 * model's phase, path, loading flag and items into the controls, and transfer changes are
 * coalesced by a timer into a single RefreshTransfers pass. Key presses, the context menu, drag
 * and drop, and the toolbar buttons read the current selection through Selected() and then call
 * model methods, often after a dialog. The internal properties hand out the same control instances
 * the view itself uses.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Files;

/// <summary>
/// The shared file browser: a toolbar with the path box, the listing,
/// and a strip of transfers under it.
///
/// Enter opens (a folder, or downloads), F2 renames, Del asks before
/// deleting, Backspace goes up and F5 reloads. Files dropped on the
/// list are uploaded. The context menu is only for the right mouse
/// button.
/// </summary>
internal sealed class FileBrowserView : Grid
{
    private readonly FileBrowserModel _model;
    /// <summary>
    /// Called each time a dialog opens, so the parent window is looked up at that moment and may be
    /// null.
    /// </summary>
    private readonly Func<Window?> _owner;
    /// <summary>
    /// Read only when the card is built, so the card shows the connection's name and host as they
    /// are at that moment.
    /// </summary>
    private readonly Func<Connection> _connection;
    /// <summary>
    /// Covers the browser until the model first reaches Ready. It is added to the Grid after
    /// _browser, so it draws on top.
    /// </summary>
    private readonly Border _card = new();
    /// <summary>
    /// LastChildFill lets the list pane, added last, take whatever space the top bar and bottom
    /// strip leave.
    /// </summary>
    private readonly DockPanel _browser = new() { LastChildFill = true };
    private readonly Button _up;
    private readonly Button _reload;
    private readonly Button _newFolder;
    private readonly Button _upload;
    private readonly Button _download;
    private readonly TextBox _path = new() { MinWidth = 160, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// A thin bar pinned to the top of the list pane and shown only while the model reports
    /// Loading.
    /// </summary>
    private readonly ProgressBar _loading = new() { Height = 2, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top };
    private readonly ListView _list = new() { SelectionMode = SelectionMode.Extended, AllowDrop = true, BorderThickness = new Thickness(0) };
    /// <summary>
    /// Not hit-testable, so clicks, right clicks and drops on the empty-folder message reach the
    /// list underneath.
    /// </summary>
    private readonly StackPanel _empty = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
    /// <summary>
    /// Collapsed until RefreshTransfers finds at least one transfer in the model.
    /// </summary>
    private readonly Border _strip = new() { BorderThickness = new Thickness(0, 1, 0, 0), Visibility = Visibility.Collapsed };
    private readonly StackPanel _transfers = new() { Margin = new Thickness(12, 4, 12, 6) };
    /// <summary>
    /// Its entries are rebuilt on every opening by OnMenuOpening.
    /// </summary>
    private readonly ContextMenu _menu = new() { Placement = PlacementMode.MousePoint };

    /// <summary>
    /// One brush shared by the text and glyph of every failed transfer row.
    /// </summary>
    private static readonly Brush FailedBrush = Ui.Frozen(Color.FromRgb(209, 52, 56));

    /// <summary>
    /// Coalesces transfer changes. It stops itself at the start of RefreshTransfers, so a burst of
    /// changes yields one rebuild roughly every 120 ms.
    /// </summary>
    private readonly DispatcherTimer _transferRefresh;
    /// <summary>
    /// Latches to true at the first Ready phase and is never reset here. This keeps the card hidden
    /// through later non-Ready phases.
    /// </summary>
    private bool _wasReady;

    public FileBrowserView(FileBrowserModel model, Func<Window?> owner, Func<Connection> connection)
    {
        _model = model;
        _owner = owner;
        _connection = connection;
        _card.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");

        // The buttons must exist before Bar() runs, because Bar places these fields into the
        // toolbar and sets their margins.
        _up = GlyphButton("\uE74A", FileStrings.EnclosingFolder);
        _up.Click += (_, _) => GoUp();
        _reload = GlyphButton("\uE72C", FileStrings.Reload);
        _reload.Click += (_, _) => _model.ReloadAsync();
        _newFolder = ToolButton("\uE8F4", FileStrings.NewFolder);
        _newFolder.Click += (_, _) => NewFolder();
        _upload = ToolButton("\uE898", FileStrings.Upload);
        _upload.Click += (_, _) => ChooseUpload();
        _download = ToolButton("\uE896", FileStrings.Download);
        _download.ToolTip = FileStrings.DownloadHint;
        _download.Click += (_, _) => Download(Selected());

        // Dock order matters: the bar docks top and the strip docks bottom, then the list pane
        // comes last so LastChildFill gives it the remaining middle.
        _browser.Children.Add(Bar());
        _browser.Children.Add(Strip());
        _browser.Children.Add(ListPane());
        Children.Add(_browser);
        Children.Add(_card);

        // The DispatcherTimer constructor that takes a callback starts the timer immediately,
        // hence the Stop on the next line. Passing this view's Dispatcher makes each tick run on
        // the UI thread.
        _transferRefresh = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) => RefreshTransfers(), Dispatcher);
        _transferRefresh.Stop();
        // Model events may arrive on any thread. OnUi runs the handler inline on the UI thread and
        // otherwise posts it.
        _model.Changed += () => OnUi(Refresh);
        // Each change only ensures the timer is running. For example, ten changes within 120 ms
        // start it once and produce a single RefreshTransfers.
        _model.TransfersChanged += () => OnUi(() =>
        {
            // A burst of small files changes the batch a few times a second,
            // so rebuilding the whole set each time costs visibly. One pass
            // instead.
            if (!_transferRefresh.IsEnabled)
                _transferRefresh.Start();
        });
        // Each problem becomes a modal dialog on the UI thread.
        _model.Problem += error => OnUi(() => ShowProblem(error));
        // Sets the card, path box and button states before any model event has arrived.
        Refresh();
    }

    /// <summary>
    /// These accessors return the live controls, so anything done through them changes this view
    /// directly.
    /// </summary>
    internal ListView List => _list;
    internal TextBox PathField => _path;
    internal Button UpButton => _up;
    internal Button ReloadButton => _reload;
    internal Button NewFolderButton => _newFolder;
    internal Button UploadButton => _upload;
    internal Button DownloadButton => _download;
    internal ContextMenu Menu => _menu;
    internal Border Card => _card;
    internal FrameworkElement Browser => _browser;
    internal FrameworkElement TransferStrip => _strip;
    /// <summary>
    /// Every problem message shown, in order.
    /// </summary>
    internal List<string> Problems { get; } = [];

    /// <summary>
    /// The menu entries for a selection, in order, a separator as "-".
    /// </summary>
    internal IReadOnlyList<string> MenuFor(IReadOnlyList<RemoteItem> items)
        => MenuItems(items).Select(i => i is MenuItem m ? (string)m.Header! : "-").ToList();

    /// <summary>
    /// Clears the current selection, then selects every row whose name is in the set. Names with no
    /// matching row are ignored.
    /// </summary>
    internal void Select(IEnumerable<string> names)
    {
        HashSet<string> wanted = names.ToHashSet();
        _list.SelectedItems.Clear();
        foreach (Row row in _list.Items.OfType<Row>().Where(r => wanted.Contains(r.Item.Name)))
            _list.SelectedItems.Add(row);
    }

    internal void Open(RemoteItem item) => _model.OpenAsync(item);

    /// <summary>
    /// Passes the paths to the model unchanged. The list's Drop handler uses this too.
    /// </summary>
    internal void DropFiles(IReadOnlyList<string> paths) => _model.UploadAsync(paths);

    // One strip at the very top: the path box takes the width, back up is
    // on its left, and reload, new folder, upload and download on its right.
    private FrameworkElement Bar()
    {
        // In this DockPanel the toolbar docks right and the up button docks left. The path grid,
        // added last, fills the width between them.
        DockPanel bar = new() { Margin = new Thickness(8, 6, 8, 6) };

        StackPanel toolbar = new() { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(_reload);
        // A one-pixel divider that sets reload apart from the folder and transfer buttons. Its
        // brush is created on each call.
        toolbar.Children.Add(new Border { Width = 1, Height = 18, Margin = new Thickness(6, 0, 8, 0), Background = new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)) });
        toolbar.Children.Add(_newFolder);
        _upload.Margin = new Thickness(6, 0, 0, 0);
        toolbar.Children.Add(_upload);
        _download.Margin = new Thickness(6, 0, 0, 0);
        toolbar.Children.Add(_download);
        DockPanel.SetDock(toolbar, Dock.Right);
        bar.Children.Add(toolbar);

        // The icon stays left of the box.
        _up.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(_up, Dock.Left);
        bar.Children.Add(_up);

        // A monospaced font list, where later names are used when earlier ones are missing.
        _path.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _path.Margin = new Thickness(0, 0, 6, 0);
        // The visible placeholder is a separate TextBlock and not part of the TextBox, so the box
        // gets its accessible name here.
        AutomationProperties.SetName(_path, FileStrings.FolderPlaceholder);
        // Overlays the box in the same Grid cell and ignores hit testing, so clicks still reach
        // the TextBox. The left margin lines it up with typed text.
        TextBlock hint = new()
        {
            Text = FileStrings.FolderPlaceholder,
            Opacity = 0.5,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // The placeholder shows only while the box is empty.
        _path.TextChanged += (_, _) => hint.Visibility = _path.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // PreviewKeyDown sees Enter and Escape before the TextBox does, and marking them handled
        // keeps the box from acting on them.
        _path.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // The task is discarded. If navigation fails, Go itself puts the model's path back
                // into the box.
                _ = Go(_path.Text);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape throws away the typed text, restores the current folder, and selects it
                // so typing replaces it.
                _path.Text = _model.Path;
                _path.SelectAll();
                e.Handled = true;
            }
        };
        bar.Children.Add(new Grid { Children = { _path, hint } });

        // Stacks the bar over a one-pixel divider, and the pair docks at the top of the browser.
        StackPanel wrap = new();
        wrap.Children.Add(bar);
        Border line = new() { Height = 1 };
        line.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        wrap.Children.Add(line);
        DockPanel.SetDock(wrap, Dock.Top);
        return wrap;
    }

    private FrameworkElement ListPane()
    {
        // Column reordering is off, so the three columns keep a fixed order.
        GridView columns = new() { AllowsColumnReorder = false };
        columns.Columns.Add(new GridViewColumn { Header = FileStrings.Name, Width = 360, CellTemplate = NameTemplate() });
        columns.Columns.Add(new GridViewColumn { Header = FileStrings.Size, Width = 100, CellTemplate = TextTemplate(nameof(Row.SizeText), TextAlignment.Right) });
        columns.Columns.Add(new GridViewColumn { Header = FileStrings.Changed, Width = 170, CellTemplate = TextTemplate(nameof(Row.ChangedText), TextAlignment.Left) });
        _list.View = columns;
        _list.Background = Brushes.Transparent;
        // The list's accessible name reuses the Name column header string.
        AutomationProperties.SetName(_list, FileStrings.Name);
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _list.MouseDoubleClick += (_, e) =>
        {
            // Only a double click landing inside a ListViewItem with a Row as its DataContext
            // opens anything. Headers and empty space are ignored.
            if (Ui.FindParent<ListViewItem>(e.OriginalSource as DependencyObject)?.DataContext is Row row)
            {
                Open(row.Item);
                e.Handled = true;
            }
        };
        _list.PreviewKeyDown += OnListKey;
        // Download follows the selection: it is enabled whenever at least one row is selected.
        _list.SelectionChanged += (_, _) => _download.IsEnabled = _list.SelectedItems.Count > 0;
        _list.ContextMenu = _menu;
        _list.ContextMenuOpening += OnMenuOpening;
        // The same handler serves DragEnter and DragOver, so the drop effect is set throughout the
        // drag.
        _list.DragEnter += OnDrag;
        _list.DragOver += OnDrag;
        _list.Drop += (_, e) =>
        {
            // Anything that is not a non-empty file list is ignored. The drop is marked handled
            // either way.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
                DropFiles(paths);
            e.Handled = true;
        };

        TextBlock title = new() { Text = FileStrings.Empty, FontSize = 16, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        System.Windows.Shapes.Path folder = Ui.Folder(40, Ui.AccentBrush);
        folder.HorizontalAlignment = HorizontalAlignment.Center;
        folder.Opacity = 0.7;
        folder.Margin = new Thickness(0, 0, 0, 10);
        _empty.Children.Add(folder);
        _empty.Children.Add(title);
        TextBlock hint = Ui.Secondary(FileStrings.EmptyHint, 13);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Margin = new Thickness(0, 4, 0, 0);
        _empty.Children.Add(hint);

        // All three children share one cell and draw in the order added. The empty message sits
        // over the list, and the loading bar sits over both.
        Grid stack = new();
        stack.Children.Add(_list);
        stack.Children.Add(_empty);
        stack.Children.Add(_loading);
        return stack;
    }

    private FrameworkElement Strip()
    {
        _strip.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
        _strip.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        // Clear sits at the top right of the strip and asks the model to clear its transfers.
        Button clear = new() { Content = FileStrings.Clear, Padding = new Thickness(8, 2, 8, 2), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 8, 0) };
        clear.Click += (_, _) => _model.ClearTransfers();
        // The height is capped at 110, so a long batch scrolls instead of pushing the list up.
        ScrollViewer scroll = new() { Content = _transfers, MaxHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel panel = new();
        DockPanel.SetDock(clear, Dock.Top);
        panel.Children.Add(clear);
        panel.Children.Add(scroll);
        _strip.Child = panel;
        DockPanel.SetDock(_strip, Dock.Bottom);
        return _strip;
    }

    /// <summary>
    /// Builds the Name cell in code. Every row gets both the folder shape and the glyph, and the
    /// Row's opposite visibilities show exactly one of them.
    /// </summary>
    private static DataTemplate NameTemplate()
    {
        FrameworkElementFactory row = new(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        // A drawn folder for folders and a glyph for everything else. The
        // path scales a 24 unit card, stroke and joins are what give it weight.
        FrameworkElementFactory folder = new(typeof(System.Windows.Shapes.Path));
        // Parsed once per template and frozen, so every row the template creates can share the
        // same geometry object.
        Geometry geometry = Geometry.Parse("M3,6.5 A2,2 0 0 1 5,4.5 H9.2 A2,2 0 0 1 10.6,5.1 L12,6.5 H19 A2,2 0 0 1 21,8.5 V17.5 A2,2 0 0 1 19,19.5 H5 A2,2 0 0 1 3,17.5 Z M3,9.3 H21");
        geometry.Freeze();
        folder.SetValue(System.Windows.Shapes.Path.DataProperty, geometry);
        folder.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Ui.AccentBrush);
        folder.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.6);
        folder.SetValue(System.Windows.Shapes.Shape.StrokeLineJoinProperty, PenLineJoin.Round);
        // Uniform stretch scales the geometry into the 16 by 14 box without distorting it.
        folder.SetValue(System.Windows.Shapes.Shape.StretchProperty, Stretch.Uniform);
        folder.SetValue(WidthProperty, 16.0);
        folder.SetValue(HeightProperty, 14.0);
        folder.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        folder.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        folder.SetBinding(System.Windows.Shapes.Path.VisibilityProperty, new System.Windows.Data.Binding(nameof(Row.FolderVisibility)));
        row.AppendChild(folder);

        FrameworkElementFactory icon = new(typeof(TextBlock));
        icon.SetValue(TextBlock.FontFamilyProperty, Ui.IconFont);
        icon.SetValue(TextBlock.FontSizeProperty, 15.0);
        icon.SetValue(WidthProperty, 16.0);
        icon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        // Both the text and the visibility come from the Row, so a folder collapses the glyph and
        // a file or link shows it.
        icon.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Row.Glyph)));
        icon.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Row.GlyphVisibility)));
        row.AppendChild(icon);

        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Row.Name)));
        row.AppendChild(text);
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// Builds a single bound TextBlock cell. It is used for the Size column, aligned right, and the
    /// Changed column, aligned left.
    /// </summary>
    private static DataTemplate TextTemplate(string property, TextAlignment alignment)
    {
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetValue(TextBlock.TextAlignmentProperty, alignment);
        // Left/Right, never Stretch: TextAlignment aligns the lines inside
        // the block, the block itself has to sit flush, or Changed starts a
        // little way into its own column.
        text.SetValue(HorizontalAlignmentProperty, alignment == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(property));
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// A labelled button with a glyph and its title side by side. The title also becomes the
    /// accessible name.
    /// </summary>
    private static Button ToolButton(string glyph, string title)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 14, Margin = new Thickness(0, 0, 8, 0) });
        content.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        Button button = new() { Content = content };
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// A glyph-only button. The tooltip and the automation name carry the title, because the glyph
    /// is not readable text.
    /// </summary>
    private static Button GlyphButton(string glyph, string title)
    {
        Button button = new() { Content = glyph, ToolTip = title };
        // Resolved as a dynamic resource reference, so the style is looked up from the resources
        // in scope, not fixed once.
        button.SetResourceReference(FrameworkElement.StyleProperty, "GlyphButton");
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// Never blocks the caller. Work from other threads is queued with BeginInvoke and runs later
    /// on the UI thread.
    /// </summary>
    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Worked cases: before the first Ready, the card is visible and the browser is Hidden, which
    /// keeps its layout, and disabled. After Ready, a later phase like Connecting keeps the card
    /// collapsed and the browser visible, but disabled and dimmed to 0.55.
    /// </summary>
    private void Refresh()
    {
        // Once the listing has been shown, the card does not come back
        // over the browser.
        bool ready = _model.Phase == FileBrowserModel.Phases.Ready;
        if (ready)
            _wasReady = true;
        _card.Visibility = ready || _wasReady ? Visibility.Collapsed : Visibility.Visible;
        _browser.Visibility = ready || _wasReady ? Visibility.Visible : Visibility.Hidden;
        _browser.IsEnabled = ready;
        _browser.Opacity = ready ? 1 : 0.55;
        // The card is rebuilt on every Refresh while it is up, so its spinner and text follow the
        // current phase.
        if (!ready && !_wasReady)
            ShowCard();
        // Only the user typing in the box is left alone, otherwise it gets
        // the current folder.
        if (!_path.IsKeyboardFocusWithin || _path.Text.Length == 0)
            _path.Text = _model.Path;
        _up.IsEnabled = _model.ParentPath is not null;
        _loading.Visibility = _model.Loading ? Visibility.Visible : Visibility.Collapsed;
        Indicators.SetIndeterminate(_loading, _model.Loading);

        // The empty message needs all three conditions: Ready, not loading, and no items. This
        // stops it flashing during a load or before a connection.
        _empty.Visibility = _model.Items.Count == 0 && !_model.Loading && ready ? Visibility.Visible : Visibility.Collapsed;

        // Uploading is never gated
        _upload.IsEnabled = true;
        // Recomputed here as well as in SelectionChanged, so the initial Refresh in the
        // constructor sets it too.
        _download.IsEnabled = _list.SelectedItems.Count > 0;

        // Names are captured before ItemsSource is replaced. The new Row objects would otherwise
        // lose the old selection.
        HashSet<string> selected = Selected().Select(i => i.Name).ToHashSet();
        // Tag remembers the last Items reference, so rows are rebuilt only when the model hands
        // over a different collection object.
        if (_list.Tag != _model.Items)
        {
            _list.Tag = _model.Items;
            _list.ItemsSource = _model.Items.Select(i => new Row(i)).ToList();
            // Reselects by name. For example, if a.txt and docs were selected and both still exist
            // after a reload, both stay selected.
            foreach (Row row in _list.Items.OfType<Row>().Where(r => selected.Contains(r.Item.Name)))
                _list.SelectedItems.Add(row);
        }
    }

    /// <summary>
    /// Builds the card shown before the first listing: the server icon, the connection name and,
    /// while connecting, a line naming the host.
    /// </summary>
    private void ShowCard()
    {
        Connection connection = _connection();

        StackPanel stack = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 520, Margin = new Thickness(24) };
        bool working = _model.Phase == FileBrowserModel.Phases.Connecting;
        // The icon gets the Connecting state only during the Connecting phase and null otherwise.
        stack.Children.Add(new ServerIcon(connection.Kind, 52, working ? SessionState.Connecting : null) { HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = connection.Name,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 6),
        });
        if (working)
        {
            TextBlock connecting = Ui.Secondary(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Session_Connecting, connection.Host), 14);
            connecting.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(connecting);
        }
        _card.Child = stack;
    }

    // The strip below the list holds the running, finished and failed
    // transfers
    private void RefreshTransfers()
    {
        // Stops first so this pass is the only one. A change arriving during or after the rebuild
        // starts the timer again for a fresh pass.
        _transferRefresh.Stop();
        _transfers.Children.Clear();
        // A folder download queues hundreds of small files, so the strip
        // shows the first thirty in a scroller.
        foreach (FileTransfer transfer in _model.Transfers.Take(30))
            _transfers.Children.Add(TransferRow(transfer, _model.Server?.Host ?? ""));
        // Visibility uses the full transfer count, not just the thirty shown.
        _strip.Visibility = _model.Transfers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The arrow docks left and the status docks right. The name is added last, so it fills the
    /// middle and trims with an ellipsis.
    /// </summary>
    private static FrameworkElement TransferRow(FileTransfer transfer, string host)
    {
        DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2), LastChildFill = true };
        TextBlock arrow = Ui.Glyph(transfer.IsUpload ? "\uE898" : "\uE896", 13, null);
        arrow.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        arrow.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(arrow, Dock.Left);
        row.Children.Add(arrow);

        StackPanel status = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
        switch (transfer.State)
        {
            case FileTransfer.States.Running:
                // Without a known total only the bytes so far are shown.
                string copied = transfer.Size > 0 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, FileStrings.Copied, Sizes.Format(transfer.Copied), Sizes.Format(transfer.Size)) : Sizes.Format(transfer.Copied);
                status.Children.Add(Ui.Secondary(copied, 12));
                ProgressBar bar = new() { Width = 120, Height = 4, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                if (transfer.Size > 0)
                    bar.Value = Math.Clamp(100d * transfer.Copied / transfer.Size, 0, 100);
                else
                    Indicators.SetIndeterminate(bar, true);
                status.Children.Add(bar);
                break;
            case FileTransfer.States.Done:
                status.Children.Add(Ui.Glyph("\uE73E", 13, Ui.ConnectedBrush));
                break;
            // Every state other than Running and Done is drawn as a failure. The failure uses the
            // error's description when there is one, and the generic failed text otherwise.
            default:
                TextBlock reason = new()
                {
                    Text = transfer.Error is { } error ? FileStrings.Describe(error, host) : FileStrings.Failed,
                    Foreground = FailedBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 420,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                // The text is trimmed at 420 pixels, so the tooltip carries the full message.
                reason.ToolTip = reason.Text;
                status.Children.Add(reason);
                status.Children.Add(Ui.Glyph("\uE7BA", 13, FailedBrush));
                break;
        }
        DockPanel.SetDock(status, Dock.Right);
        row.Children.Add(status);

        row.Children.Add(new TextBlock { Text = transfer.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Records the message in Problems before the modal dialog opens. The dialog offers a single OK
    /// button.
    /// </summary>
    private void ShowProblem(FileEngineException error)
    {
        string message = FileStrings.Describe(error, _model.Server?.Host ?? "");
        Problems.Add(message);
        MessageDialog.Ask(_owner(), FileStrings.Problem, message, MessageBoxImage.Warning, MessageBoxResult.OK, [(Strings.Dialog_OK, MessageBoxResult.OK)]);
    }

    /// <summary>
    /// Returns a new list on each call, in the order of SelectedItems.
    /// </summary>
    private List<RemoteItem> Selected() => _list.SelectedItems.OfType<Row>().Select(r => r.Item).ToList();

    private async Task Go(string path)
    {
        // When the model reports the path could not be opened, the box goes back to the current
        // folder and drops what was typed.
        if (!await _model.GoAsync(path))
            _path.Text = _model.Path;
    }

    private void GoUp()
    {
        // Does nothing when there is no parent folder.
        if (_model.ParentPath is { } parent)
            _ = Go(parent);
    }

    /// <summary>
    /// An empty selection starts no download.
    /// </summary>
    private void Download(IReadOnlyList<RemoteItem> items)
    {
        if (items.Count > 0)
            _model.DownloadAsync(items);
    }

    private void DownloadTo(IReadOnlyList<RemoteItem> items)
    {
        if (items.Count == 0)
            return;
        // Cancelling the folder chooser leaves things unchanged. Otherwise the items are
        // downloaded into the chosen folder.
        if (Dialogs.ChooseFolder(_owner(), FileStrings.ChooseDownload, null) is { } folder)
            _model.DownloadAsync(items, folder, false);
    }

    private void ChooseUpload()
    {
        // Runs only when the dialog returns at least one file.
        if (FileDialogs.ChooseFiles(_owner(), FileStrings.ChooseUpload) is { Count: > 0 } files)
            _model.UploadAsync(files);
    }

    private void ChooseUploadFolder()
    {
        // The single chosen folder is wrapped in a one-element list for the same upload call that
        // files use.
        if (Dialogs.ChooseFolder(_owner(), FileStrings.ChooseUploadFolder, null) is { } folder)
            _model.UploadAsync([folder]);
    }

    private void NewFolder()
    {
        // The dialog starts empty and its message names the current folder. The name must pass
        // FileBrowserModel.IsValidName, and the trimmed name is what gets sent.
        if (InputDialog.Ask(_owner(), FileStrings.NewFolder, string.Format(System.Globalization.CultureInfo.CurrentCulture, FileStrings.NewFolderMessage, _model.Path), FileStrings.Name, FileStrings.Create, "") is { } name && FileBrowserModel.IsValidName(name))
            _model.MakeFolderAsync(name.Trim());
    }

    private void Rename(RemoteItem item)
    {
        // The dialog is prefilled with the current name. A result that trims to the same name
        // sends nothing, so "a.txt " for a.txt is a no-op.
        if (InputDialog.Ask(_owner(), FileStrings.Rename, string.Format(System.Globalization.CultureInfo.CurrentCulture, FileStrings.RenameMessage, item.Name), FileStrings.Name, FileStrings.Rename, item.Name) is { } name && FileBrowserModel.IsValidName(name) && name.Trim() != item.Name)
            _model.RenameAsync(item, name.Trim());
    }

    // Always asked, with the item's name in the question when there is
    // only one.
    private void ConfirmDelete(IReadOnlyList<RemoteItem> items)
    {
        if (items.Count == 0)
            return;
        // With one item the question names it, and with several it gives the count.
        string question = items.Count == 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, FileStrings.DeleteOne, items[0].Name) : string.Format(System.Globalization.CultureInfo.CurrentCulture, FileStrings.DeleteMany, items.Count);
        // Any folder in the selection switches the note to the folder warning.
        string note = items.Any(i => i.IsFolder) ? FileStrings.DeleteFolders : FileStrings.NoUndo;
        // Cancel is the default button, so only an explicit Delete reaches the model.
        if (MessageDialog.Ask(_owner(), question, note, MessageBoxImage.Warning, MessageBoxResult.Cancel, [(FileStrings.Delete, MessageBoxResult.Yes), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)]) == MessageBoxResult.Yes)
            _model.DeleteAsync(items);
    }

    /// <summary>
    /// The selection is read once per key. Enter and F2 need exactly one item, Delete needs at
    /// least one, and Backspace and F5 ignore the selection.
    /// </summary>
    private void OnListKey(object sender, KeyEventArgs e)
    {
        List<RemoteItem> selected = Selected();
        switch (e.Key)
        {
            case Key.Enter when selected.Count == 1:
                Open(selected[0]);
                break;
            case Key.Delete when selected.Count > 0:
                ConfirmDelete(selected);
                break;
            case Key.F2 when selected.Count == 1:
                Rename(selected[0]);
                break;
            case Key.Back:
                GoUp();
                break;
            case Key.F5:
                _model.ReloadAsync();
                break;
            // Unmatched keys, including Enter with two items selected, return without Handled, so
            // the list keeps its normal handling.
            default:
                return;
        }
        e.Handled = true;
    }

    // A right click on a row offers that row, on empty space the
    // folder, like Explorer
    private void OnMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A right click on an unselected row replaces the selection with that row. A right click
        // on a row that is already selected keeps a multi-selection intact.
        if (Ui.FindParent<ListViewItem>(e.OriginalSource as DependencyObject) is { DataContext: Row } item)
        {
            if (!item.IsSelected)
            {
                _list.SelectedItems.Clear();
                item.IsSelected = true;
            }
        }
        else if (!ReferenceEquals(e.OriginalSource, _list) || _list.SelectedItems.Count == 0)
            _list.SelectedItems.Clear();

        _menu.Items.Clear();
        // The menu is rebuilt from the selection as it stands after the adjustments above.
        foreach (Control entry in MenuItems(Selected()))
            _menu.Items.Add(entry);
        _menu.Placement = PlacementMode.MousePoint;
        // An empty menu cancels the opening.
        if (_menu.Items.Count == 0)
            e.Handled = true;
    }

    /// <summary>
    /// With no selection, the menu offers folder-level actions. With a selection, it offers actions
    /// on those items.
    /// </summary>
    private List<Control> MenuItems(IReadOnlyList<RemoteItem> items)
    {
        List<Control> entries = [];
        if (items.Count == 0)
        {
            entries.Add(Ui.MenuItem(FileStrings.NewFolder, NewFolder));
            entries.Add(Ui.MenuItem(FileStrings.Upload, ChooseUpload));
            // Upload Folder is offered only when the model reports it handles folders.
            if (_model.HandlesFolders)
                entries.Add(Ui.MenuItem(FileStrings.UploadFolder, ChooseUploadFolder));
            entries.Add(Ui.MenuItem(FileStrings.Reload, () => _model.ReloadAsync(), "F5"));
            return entries;
        }
        // Open is offered only for a single item whose kind is not File. Downloading files goes
        // through the entries that follow.
        if (items.Count == 1 && items[0].Kind != RemoteKind.File)
            entries.Add(Ui.MenuItem(FileStrings.Open, () => Open(items[0]), "Enter"));
        entries.Add(Ui.MenuItem(FileStrings.Download, () => Download(items)));
        entries.Add(Ui.MenuItem(FileStrings.DownloadTo, () => DownloadTo(items)));
        // Rename appears only for a single item, between separators.
        if (items.Count == 1)
        {
            entries.Add(new Separator());
            entries.Add(Ui.MenuItem(FileStrings.Rename, () => Rename(items[0]), "F2"));
        }
        entries.Add(new Separator());
        entries.Add(Ui.MenuItem(FileStrings.DeleteEllipsis, () => ConfirmDelete(items), "Del"));
        return entries;
    }

    private void OnDrag(object sender, DragEventArgs e)
    {
        // A copy effect is allowed only while the model is Ready and the drag carries files.
        // Otherwise the cursor shows no drop.
        e.Effects = _model.Phase == FileBrowserModel.Phases.Ready && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Wraps a RemoteItem for the bindings. Each property is recomputed from the item on every
    /// read.
    /// </summary>
    private sealed class Row
    {
        public Row(RemoteItem item) => Item = item;
        public RemoteItem Item { get; }
        public string Name => Item.Name;
        public Visibility FolderVisibility => Item.IsFolder ? Visibility.Visible : Visibility.Collapsed;
        public Visibility GlyphVisibility => Item.IsFolder ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// One glyph for links and another for everything else. Folders hide the glyph anyway.
        /// </summary>
        public string Glyph => Item.IsLink ? "\uE71B" : "\uE8A5";
        /// <summary>
        /// Only files show a size. Folders and other kinds get an empty cell.
        /// </summary>
        public string SizeText => Item.Kind == RemoteKind.File ? Sizes.Format(Item.Size) : "";
        // A short date and a short time
        public string ChangedText => Item.Modified is { } modified ? modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture) : Item.ModifiedText;
    }
}
