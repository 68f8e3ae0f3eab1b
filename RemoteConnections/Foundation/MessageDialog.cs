using RemoteConnections.Resources;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RemoteConnections.Foundation;

public sealed class MessageDialog : Window
{
    private MessageBoxResult _result;
    private readonly string _question;

    // What Show answers instead of popping a window. Thread-local, so callers on other threads
    // do not see each other's answers.
    [ThreadStatic]
    internal static Func<string, MessageBoxResult>? Answer;

    public static MessageBoxResult Show(string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None) =>
        Show(null, message, caption, buttons, image);

    /// <summary>
    /// The caption becomes the title; no heading is shown, so the message alone fills the text
    /// column.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None) =>
        Show(owner, new MessageDialog(null, message, caption,
            Choices(buttons).Select(c => (Label(c), c)).ToArray(), image, defaultResult), image);

    // The same dialog with a heading and the caller's own buttons and labels.
    public static MessageBoxResult Ask(Window? owner, string heading, string message, MessageBoxImage image,
        MessageBoxResult defaultResult, params (string Label, MessageBoxResult Result)[] buttons) =>
        Show(owner, new MessageDialog(heading, message, AppInfo.Name, buttons, image, defaultResult), image);

    // What Escape or closing the window answers: Cancel, No in a plain Yes/No, the only choice of a
    // single button, and Cancel otherwise.
    internal static MessageBoxResult Dismiss(IReadOnlyCollection<MessageBoxResult> choices) =>
        choices.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
      : choices.Contains(MessageBoxResult.No) && choices.Contains(MessageBoxResult.Yes) && choices.Count == 2 ? MessageBoxResult.No
      : choices.Count == 1 ? choices.First() : MessageBoxResult.Cancel;

    internal static Window? OwnerFor(Window? owner) => WindowClosing.Owner(owner);

    // Shows the dialog modally, unless an answer is set for this thread.
    private static MessageBoxResult Show(Window? owner, MessageDialog dialog, MessageBoxImage image)
    {
        var answer = Answer;
        // A set answer replaces the window entirely, so no sound plays and nothing is built on
        // screen; the answer sees the heading when there is one, else the message.
        if (answer is not null) return answer(dialog._question);
        Headless.Check(dialog._question);

        var window = OwnerFor(owner);
        if (window is not null)
        {
            dialog.Owner = window;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // With no owner, keep the dialog on top and reachable from the task bar.
            dialog.Topmost = true;
            dialog.ShowInTaskbar = true;
        }

        Sound(image)?.Play();
        dialog.ShowDialog();
        return dialog._result;
    }

    private MessageDialog(string? heading, string message, string caption,
        (string Text, MessageBoxResult Result)[] buttons, MessageBoxImage image, MessageBoxResult defaultResult)
    {
        // Test answers and the headless check key on this text, so a heading takes precedence over
        // the message.
        _question = heading ?? message;
        // Takes the application's implicit Window style by type, which a window built in code
        // would not otherwise pick up.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = caption;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var choices = buttons.Select(b => b.Result).ToArray();
        var cancel = Dismiss(choices);
        // Closing by the title bar leaves this value, so an unclicked dialog answers as Escape
        // would: a YesNo answers No, an OK-only answers OK.
        _result = cancel;
        // With a single Yes or custom buttons lacking Cancel, Dismiss yields Cancel, which no
        // button carries, so IsCancel is set on none of them.
        if (!choices.Contains(cancel))   // no button answers Escape, so it closes the window itself
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; WindowClosing.CloseSafely(this); }
            };
        // A default that no button carries, including None, would leave no button marked
        // IsDefault.
        if (!choices.Contains(defaultResult))
            defaultResult = choices[0];  // fall back to the first button

        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 22, 24, 22) };
        // Images with no glyph, including None, leave the row without an icon and the text starts
        // at the margin.
        if (Glyph(image) is var (glyph, brush))
        {
            var icon = new TextBlock
            {
                Text = glyph, FontSize = 28, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 16, 0), FontFamily = Ui.IconFont
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
            content.Children.Add(icon);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (heading is not null)
            text.Children.Add(new TextBlock
            {
                Text = heading, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240, FontSize = 18,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8)
            });
        text.Children.Add(new TextBlock
        {
            Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240, FontSize = 14
        });
        content.Children.Add(text);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right
        };
        foreach (var (label, choice) in buttons)
        {
            var button = new Button
            {
                Content = label, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == defaultResult, IsCancel = choice == cancel
            };
            // The default button gets the accent style, unless it merely dismisses the dialog
            // and is not the only button.
            if (choice == defaultResult && (choice != cancel || choices.Length == 1) &&
                Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
                button.Style = accent;
            // Clicking overwrites the dismiss value set in the constructor; only a click yields a
            // result other than that value.
            button.Click += (_, _) => { _result = choice; WindowClosing.CloseSafely(this); };
            buttonRow.Children.Add(button);
        }

        var border = new Border
        {
            Child = buttonRow, Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80))
        };
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(border, Dock.Bottom);
        root.Children.Add(border);
        root.Children.Add(content);

        Content = root;
        // Handled on KeyDown rather than the preview event, so a focused control that consumes
        // Ctrl+C first keeps its own copy.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)  // what a MessageBox let you copy
            {
                // Copies caption, a blank line, then the message; a heading is not included.
                try { Clipboard.SetText(caption + Environment.NewLine + Environment.NewLine + message); }
                catch { }                                          // the clipboard can be held by someone else
                e.Handled = true;
            }
        };
    }

    // The buttons each kind of MessageBoxButton stands for.
    private static MessageBoxResult[] Choices(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
        MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
        MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
        _ => [MessageBoxResult.OK]
    };

    // The label of each standard button.
    private static string Label(MessageBoxResult choice) => choice switch
    {
        MessageBoxResult.Yes => Strings.Dialog_Yes,
        MessageBoxResult.No => Strings.Dialog_No,
        MessageBoxResult.Cancel => Strings.Dialog_Cancel,
        _ => Strings.Dialog_OK
    };

    // The icon font's glyph for each image and the theme brush it takes; no image, no icon.
    private static (string Glyph, string Brush)? Glyph(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => ("\uEA39", "SystemFillColorCriticalBrush"),
        MessageBoxImage.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
        MessageBoxImage.Question => ("\uE9CE", "AccentTextFillColorPrimaryBrush"),
        MessageBoxImage.Information => ("\uE946", "AccentTextFillColorPrimaryBrush"),
        _ => null
    };

    // The sound MessageBox played with its icon, and nothing with none.
    private static SystemSound? Sound(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => SystemSounds.Hand,
        MessageBoxImage.Warning => SystemSounds.Exclamation,
        MessageBoxImage.Information => SystemSounds.Asterisk,
        MessageBoxImage.Question => SystemSounds.Question,
        _ => null
    };
}
