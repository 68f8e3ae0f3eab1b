using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;
using RemoteConnections.Settings;

namespace RemoteConnections.Direct;

/// <summary>
/// The review: a row on the settings page, and the one window where it is written and sent
/// through <see cref="DirectApp.Reviews"/>. What is written is kept in the preferences when the
/// window closes, so it is there again at the next opening.
/// </summary>
public static class ReviewWindow
{
    /// <summary>The one open window, cleared when it closes.</summary>
    static Window? s_shared;

    /// <summary>The settings page's row: the question, and a button that opens the window until a
    /// review has been sent.</summary>
    public static UIElement SettingsRow()
    {
        var write = SettingsKit.Button(Strings.Review_Write, ShowSingle);
        var row = SettingsKit.Row(Strings.Review_Heading, Strings.Review_SettingsDetail, write);
        void Show()
        {
            var sent = Preferences.Shared.ReviewSent;
            write.Content = sent ? Strings.Review_Sent : Strings.Review_Write;
            write.IsEnabled = !sent;
        }
        Show();
        // A review sent while the page is open disables the button at once.
        var changed = new PropertyChangedEventHandler((_, e) =>
        {
            if (e.PropertyName == nameof(Preferences.ReviewSent))
                Show();
        });
        row.Loaded += (_, _) =>
        {
            Show();
            Preferences.Shared.PropertyChanged += changed;
        };
        // Preferences.Shared outlives the page, so the handler comes off with it.
        row.Unloaded += (_, _) => Preferences.Shared.PropertyChanged -= changed;
        return row;
    }

    /// <summary>Opens the review window, or brings the open one forward. Without the review
    /// service the review is written on the website instead.</summary>
    public static void ShowSingle()
    {
        if (DirectApp.Reviews is not { } reviews)
        {
            OpenWebReview();
            return;
        }
        // This check runs only when no presenter is set, as for the other single windows.
        if (WindowHelpers.Presenting is null) Headless.Check(Strings.Review_WindowTitle);
        WindowClosing.ShowSingle(() => s_shared, () => s_shared = Make(reviews), WindowHelpers.Present);
    }

    /// <summary>The review form on belsarel.com, in the app's language, with the id a review
    /// from the app would carry.</summary>
    static void OpenWebReview() => ThisPC.Open(WebReview.Address(WebReview.Page, AppLanguage.Code,
        InstallCounter.InstallFor(new InstallCountSettings(), InstallationId.MachineId) ?? ""));

    static Window Make(Reviewer reviews)
    {
        var window = new Window
        {
            Title = Strings.Review_WindowTitle,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        var draft = Preferences.Shared.ReviewDraft ?? ReviewDraft.Empty;

        var rating = new StarRating { Value = draft.Rating };
        var name = new TextBox { Text = draft.Name };
        var text = new TextBox
        {
            Text = draft.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 140,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetName(rating, Strings.Review_Rating);
        AutomationProperties.SetName(name, Strings.Review_Name);
        AutomationProperties.SetName(text, Strings.Review_Text);
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        error.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);

        static TextBlock Label(string label) => new()
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 6),
        };
        var note = Ui.Secondary(Strings.Review_Note, 12);
        note.TextWrapping = TextWrapping.Wrap;
        note.TextTrimming = TextTrimming.None;
        note.Margin = new Thickness(0, 14, 0, 0);
        var limits = Ui.Secondary(Strings.Review_TextLimits, 12);
        limits.Margin = new Thickness(0, 4, 0, 0);
        var web = SettingsParts.Link(Strings.Settings_WebReview, OpenWebReview);
        web.Margin = new Thickness(0, 8, 0, 0);
        var form = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        form.Children.Add(new TextBlock
        {
            Text = Strings.Review_Heading,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        form.Children.Add(Label(Strings.Review_Rating));
        form.Children.Add(rating);
        form.Children.Add(Label(Strings.Review_Name));
        form.Children.Add(name);
        form.Children.Add(Label(Strings.Review_Text));
        form.Children.Add(text);
        form.Children.Add(limits);
        form.Children.Add(error);
        form.Children.Add(note);
        form.Children.Add(web);

        var send = new Button { Content = Strings.Review_Send, MinWidth = 96, IsDefault = true };
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            send.Style = accent;
        var close = new Button
        {
            Content = Strings.Common_Cancel,
            MinWidth = 96,
            Margin = new Thickness(8, 0, 0, 0),
            IsCancel = true,
        };
        close.Click += (_, _) => WindowClosing.CloseSafely(window);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(send);
        actions.Children.Add(close);
        // The same footer as the app's alerts.
        var footer = new Border
        {
            Child = actions,
            Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        var layout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        layout.Children.Add(form);
        window.Content = layout;

        ReviewDraft Current() => new(rating.Value, name.Text, text.Text);
        void ShowError(string message)
        {
            error.Text = message;
            error.Visibility = Visibility.Visible;
        }
        // Names the first part that is wrong and puts the keyboard there.
        void Wrong(ReviewField field)
        {
            ShowError(field switch
            {
                ReviewField.Rating => Strings.Review_ErrorRating,
                ReviewField.Name => Strings.Review_ErrorName,
                ReviewField.Text => Strings.Review_ErrorText,
                _ => Strings.Review_ErrorField,
            });
            UIElement? part = field switch
            {
                ReviewField.Rating => rating,
                ReviewField.Name => name,
                ReviewField.Text => text,
                _ => null,
            };
            part?.Focus();
        }
        void Busy(bool busy)
        {
            send.Content = busy ? Strings.Review_Sending : Strings.Review_Send;
            send.IsEnabled = rating.IsEnabled = name.IsEnabled = text.IsEnabled = !busy;
        }

        // Closing the window cancels a review still on its way; what was written stays as the
        // draft, unless the review was sent and the draft cleared with it.
        var cancel = new CancellationTokenSource();
        window.Closed += (_, _) =>
        {
            cancel.Cancel();
            if (ReferenceEquals(s_shared, window)) s_shared = null;
            if (!Preferences.Shared.ReviewSent)
                Preferences.Shared.ReviewDraft = Current() is { IsEmpty: false } kept ? kept : null;
        };
        send.Click += async (_, _) =>
        {
            var review = Current();
            if (ReviewRules.Problem(review) is { } problem)
            {
                Wrong(problem);
                return;
            }
            error.Visibility = Visibility.Collapsed;
            Busy(true);
            ReviewOutcome outcome;
            try
            {
                outcome = await reviews.SendAsync(review, cancel.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            Busy(false);
            switch (outcome)
            {
                case { IsDone: true }:
                    WindowClosing.CloseSafely(window);
                    _ = new AlertDialog(Strings.Review_ThanksTitle,
                        outcome is ReviewOutcome.Sent ? Strings.Review_ThanksText : Strings.Review_AlreadyText,
                        [Strings.Dialog_OK], 0).Present();
                    break;
                case ReviewOutcome.Invalid invalid:
                    Wrong(invalid.Part);
                    break;
                default:
                    ShowError(Strings.Review_ErrorTryLater);
                    break;
            }
        };
        window.Loaded += (_, _) => rating.Focus();
        return window;
    }
}
