/*
 * Shows a modal one-line text prompt and hands back what was typed. Ask builds the window, ties it
 * to an owner when one is found, and blocks in ShowDialog, while the constructor lays out the
 * message, the hinted text box and the two buttons. Only the OK handler writes _result, so every
 * other way of closing leaves it null.
 */
using System.Windows;
using System.Windows.Controls;
using RemoteConnections.Main;
using RemoteConnections.Resources;

namespace RemoteConnections.Foundation;

/// <summary>Asks for one line of text.</summary>
internal sealed class InputDialog : Window
{
    private readonly TextBox _box;
    /// <summary>
    /// Set only by the OK handler, and only with non-blank text; Ask returns it once the window has
    /// closed.
    /// </summary>
    private string? _result;

    /// <summary>The trimmed text, or null when cancelled or left blank.</summary>
    public static string? Ask(Window? owner, string title, string message, string placeholder, string okText, string initial = "")
    {
        Headless.Check(message);
        var dialog = new InputDialog(title, message, placeholder, okText, initial);
        // Without an owner the dialog keeps the CenterScreen placement set in the constructor.
        var dialogOwner = WindowClosing.Owner(owner);
        if (dialogOwner is not null)
        {
            dialog.Owner = dialogOwner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Blocks until the window closes, so _result is final when it is read on the next line.
        dialog.ShowDialog();
        return dialog._result;
    }

    private InputDialog(string title, string message, string placeholder, string okText, string initial)
    {
        // Takes the style keyed by the Window type from resources, so the dialog looks like the
        // other windows.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Margin = new Thickness(0, 0, 0, 14),
        });
        _box = new TextBox { MinWidth = 340, Text = initial };
        panel.Children.Add(FormKit.WithHint(_box, placeholder));

        var ok = new Button { Content = okText, MinWidth = 96, IsDefault = true };
        // Without an AccentButtonStyle resource the OK button keeps the default button style.
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style style)
            ok.Style = style;
        ok.Click += (_, _) =>
        {
            // A blank answer keeps the dialog open.
            if (_box.Text.Trim().Length == 0) return;
            // Stored trimmed, so "  web01 " comes back as "web01".
            _result = _box.Text.Trim();
            WindowClosing.CloseSafely(this);
        };
        // IsCancel lets Escape press this button, as IsDefault lets Enter press OK.
        var cancel = new Button { Content = Strings.Dialog_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        cancel.Click += (_, _) => WindowClosing.CloseSafely(this);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;

        // The initial text is selected, so typing replaces it.
        Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }
}
