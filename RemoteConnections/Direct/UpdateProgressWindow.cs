using System;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;
using System.Windows;
using System.Windows.Controls;

namespace RemoteConnections.Direct {
    /// <summary>
    /// The in-place update window: the app's logo, the current stage in words above a
    /// progress bar, and a <c>Cancel</c> button that turns into a restart button while
    /// sessions are still open.
    /// </summary>
    internal sealed class UpdateProgressWindow : Window {
        private readonly TextBlock status;
        private readonly ProgressBar bar;
        private readonly Button button;
        private Action action;
        private bool closingQuietly;

        public UpdateProgressWindow(Action cancel) {
            SetResourceReference(StyleProperty, typeof(Window));
            Title = AppInfo.Name;
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Stays above other windows so the download and any wait for sessions stay in view.
            Topmost = true;
            action = cancel;

            var grid = new Grid { Margin = new Thickness(24, 22, 24, 20) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            grid.Children.Add(new Image {
                Source = AppIcons.Logo,
                Width = 52,
                Height = 52,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 18, 0)
            });

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock {
                Text = Strings.Update_ProgressTitle,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            status = new TextBlock {
                Text = Strings.Update_Preparing,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The status changes with each stage: announce it politely, so a screen
            // reader can follow the update without being interrupted.
            System.Windows.Automation.AutomationProperties.SetLiveSetting(status,
                System.Windows.Automation.AutomationLiveSetting.Polite);
            stack.Children.Add(status);

            bar = new ProgressBar {
                Minimum = 0,
                Maximum = 1,
                Margin = new Thickness(0, 14, 0, 0)
            };
            // Indeterminate until the first progress report, since the download size is not known
            // yet.
            Indicators.SetIndeterminate(bar, true);
            // And what the bar's *own* name says: a screen reader focused on it reads this.
            System.Windows.Automation.AutomationProperties.SetName(bar, Strings.Update_ProgressTitle);
            stack.Children.Add(bar);

            button = new Button {
                Content = Strings.Common_Cancel,
                MinWidth = 96,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
                IsCancel = true
            };
            // Calls whatever action is current, so the same button cancels at first and retries
            // after ShowWaitingToQuit swaps it.
            button.Click += (_, _) => action();
            stack.Children.Add(button);

            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);
            Content = grid;

            // Closing the window any other way cancels the download too, unless the
            // installer has already taken over.
            Closing += (_, e) => { if (!closingQuietly) cancel(); };
        }

        public void ShowDownloading(double fraction) {
            status.Text = Strings.Update_Downloading;
            // Each report switches to a determinate bar; the fraction is 0–1 to match the bar's
            // range.
            Indicators.SetIndeterminate(bar, false);
            bar.Value = fraction;
        }

        public void ShowInstalling() {
            status.Text = Strings.Update_Installing;
            // Shown again in case a wait for sessions had hidden it.
            bar.Visibility = Visibility.Visible;
            Indicators.SetIndeterminate(bar, true);
            // Hidden because cancelling is no longer possible once the installer runs.
            button.Visibility = Visibility.Collapsed;
            closingQuietly = true;          // past the point of no return
        }

        /// <summary>
        /// A session is still open: the install waits, and the button becomes the one way
        /// forward — <c>retry</c> runs when the user presses it.
        /// </summary>
        public void ShowWaitingToQuit(Action retry) {
            status.Text = Strings.Update_WaitingForSessions;
            bar.Visibility = Visibility.Collapsed;      // nothing to measure while waiting
            button.Content = Strings.Update_RestartBelsaRel;
            button.IsCancel = false;    // the one action; Escape must not throw an install away
            button.IsDefault = true;
            if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
                button.Style = accent;
            action = retry;
            BringToFront();
        }

        /// <summary>Restores and shows this window if it is live.</summary>
        public void BringToFront() {
            // A closing or closed window cannot be shown again, so the call does nothing then.
            if (WindowClosing.IsClosingOrClosed(this)) return;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        public void CloseQuietly() {
            closingQuietly = true;
            WindowClosing.CloseSafely(this);
        }
    }
}
