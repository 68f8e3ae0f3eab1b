/*
 * Lists the third-party components the app ships with in a scrolling window, one entry per
 * component with its name, licence, purpose, a website link and a button that reveals or hides its
 * licence text. ShowSingle passes WindowClosing.ShowSingle a getter and a factory that share the
 * static s_shared field. The Closed handler clears that field again, so the next request builds a
 * fresh window. The constructor builds the whole visual tree in code from Components, and
 * LicenseTexts reads the licence boxes back out of that same tree.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;

namespace RemoteConnections.Settings;

/// <summary>
/// The third-party components the app relies on, each shown with its licence text. Only one window is open at a time.
/// </summary>
public sealed class AcknowledgementsWindow : Window
{
    /// <summary>
    /// Holds the window opened through ShowSingle; it is set by the factory lambda and reset to
    /// null by the Closed handler.
    /// </summary>
    private static AcknowledgementsWindow? s_shared;

    /// <summary>
    /// Expression-bodied, so every read builds a new array; the constructor's foreach reads it once
    /// and loops over that result.
    /// </summary>
    public static IReadOnlyList<OpenSourceComponent> Components => new[]
    {
        new OpenSourceComponent(
            ".NET",
            Strings.Acknowledgements_DotNet,
            "MIT License",
            "https://dotnet.microsoft.com",
            "DotNet.txt"),
        new OpenSourceComponent(
            "SSH.NET",
            Strings.Acknowledgements_SshNet,
            "MIT License",
            "https://github.com/sshnet/SSH.NET",
            "SshNet.txt"),
        new OpenSourceComponent(
            "FluentFTP",
            Strings.Acknowledgements_FluentFtp,
            "MIT License",
            "https://github.com/robinrodricks/FluentFTP",
            "FluentFtp.txt"),
        new OpenSourceComponent(
            "Bouncy Castle",
            Strings.Acknowledgements_BouncyCastle,
            "MIT License",
            "https://www.bouncycastle.org",
            "BouncyCastle.txt"),
        new OpenSourceComponent(
            "Microsoft.Extensions.Logging.Abstractions",
            Strings.Acknowledgements_UsedBySshNet,
            "MIT License",
            "https://github.com/dotnet/runtime",
            "LoggingAbstractions.txt"),
        new OpenSourceComponent(
            "Microsoft.Extensions.DependencyInjection.Abstractions",
            Strings.Acknowledgements_UsedBySshNet,
            "MIT License",
            "https://github.com/dotnet/runtime",
            "LoggingAbstractions.txt"),
    };

    /// <summary>
    /// Opens the single acknowledgements window, creating it on the first request and presenting it every time after.
    /// </summary>
    public static void ShowSingle()
    {
        // The Headless check runs only when no presenting hook is set in WindowHelpers.
        if (WindowHelpers.Presenting is null) Headless.Check(Strings.About_Acknowledgements);
        WindowClosing.ShowSingle(
            () => s_shared,
            () => s_shared = new AcknowledgementsWindow(),
            WindowHelpers.Present);
    }

    internal static AcknowledgementsWindow ForTests() => new();

    private AcknowledgementsWindow()
    {
        // A subclass of Window does not pick up the implicit Window style, which is keyed by exact
        // type, so the style is looked up under typeof(Window) explicitly.
        SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        Title = Strings.About_Acknowledgements;
        Width = 600;
        Height = 520;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 24),
        };
        var intro = Ui.Secondary(Strings.Acknowledgements_Intro, 13);
        intro.TextWrapping = TextWrapping.Wrap;
        intro.TextTrimming = TextTrimming.None;
        stack.Children.Add(intro);

        foreach (var component in Components)
        {
            var entry = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };

            var header = new DockPanel();
            var links = new StackPanel { Orientation = Orientation.Horizontal };
            links.Children.Add(SettingsPages.LinkTo(Strings.Acknowledgements_Website, component.Website));

            var show = new Button
            {
                Content = Strings.Acknowledgements_ShowLicense,
                MinWidth = 110,
                Margin = new Thickness(14, 0, 0, 0),
            };
            links.Children.Add(show);
            // Docked right and added before the title, so the title, as the DockPanel's last
            // child, fills whatever width the links leave.
            DockPanel.SetDock(links, Dock.Right);
            header.Children.Add(links);

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.Inlines.Add(new Run(component.Name) { FontWeight = FontWeights.SemiBold, FontSize = 14 });
            // The leading spaces separate the licence name from the component name inside the same
            // TextBlock.
            var license = new Run($"  {component.License}");
            license.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
            title.Inlines.Add(license);
            header.Children.Add(title);
            entry.Children.Add(header);

            var purpose = Ui.Secondary(component.Purpose, 13);
            purpose.Margin = new Thickness(0, 4, 0, 0);
            entry.Children.Add(purpose);

            var licenseText = new TextBox
            {
                Text = component.Text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(8),
                Visibility = Visibility.Collapsed,
            };
            // The read-only box has no label of its own, so screen readers get the component and
            // licence name instead.
            AutomationProperties.SetName(licenseText, $"{component.Name} {component.License}");
            entry.Children.Add(licenseText);
            show.Click += (_, _) =>
            {
                // True when the text is currently collapsed: one click shows it and turns the
                // caption to Hide, and the next click collapses it and restores Show.
                var shown = licenseText.Visibility != Visibility.Visible;
                licenseText.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                show.Content = shown ? Strings.Acknowledgements_HideLicense : Strings.Acknowledgements_ShowLicense;
            };

            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 14, 0, 0),
            };
            divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
            entry.Children.Add(divider);

            stack.Children.Add(entry);
        }

        // Focusable is off so the scroll viewer does not take a tab stop of its own ahead of the
        // links and buttons.
        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        Content = scroll;
        // Clears the shared field only if it still points at this window, so closing a window
        // built by ForTests leaves the shared one registered.
        Closed += (_, _) => { if (ReferenceEquals(s_shared, this)) s_shared = null; };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) WindowClosing.CloseSafely(this); };
    }

    /// <summary>
    /// Relies on the exact tree the constructor builds: Content is a ScrollViewer around a
    /// StackPanel whose StackPanel children are the entries, with the intro TextBlock skipped. The
    /// one TextBox in each entry is its licence text, and changing that layout breaks the casts.
    /// </summary>
    internal IEnumerable<TextBox> LicenseTexts =>
        ((StackPanel)((ScrollViewer)Content).Content).Children
            .OfType<StackPanel>()
            .SelectMany(entry => entry.Children.OfType<TextBox>());
}
