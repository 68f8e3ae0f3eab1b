using RemoteConnections.Core;
using RemoteConnections.Direct;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Platform;
using GlobalStrings = RemoteConnections.Resources.Strings;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RemoteConnections.Settings;

/// <summary>The settings' pages: which exist, build which, and how to get back to one already
/// open.</summary>
internal sealed partial class SettingsPages
{
    /// <summary>
    /// The window that owns this page set; its Closed event is where every subscription made here
    /// is undone, and it parents the dialogs the pages open.
    /// </summary>
    readonly Window _owner;
    readonly Workspace _workspace;

    /// <summary>Refills for the pages that show workspace content.</summary>
    Action? FillLocations, FillNewConnection;

    /// <summary>
    /// Takes the user to select after refilling, or null to keep the current selection.
    /// </summary>
    Action<string?>? FillUsers;

    public SettingsPages(Window owner, Workspace workspace)
    {
        _owner = owner;
        _workspace = workspace;
        // One page per SettingsSection value, with the enum name as its Id, so Select and Section
        // can convert between the two by name alone.
        Panel = new(Enum.GetValues<SettingsSection>()
                      .Select(section => new SettingsPage(
                          Id:       section.ToString(),
                          Title:    SectionTitle(section),
                          Glyph:    Glyph(section),
                          Build:    () => Build(section)))
                      .ToArray(),
                  close:    Strings.Common_Close,
                  extra:    new CoffeeLink(),
                  logo:     AppIcons.Logo,
                  appName:  "BelsaRel Connect",
                  version:  AppInfo.Version)
        {
            // Preferences.Shared is the binding source for the switches that name a Preferences
            // property.
            DataContext = Preferences.Shared,
        };

        // Locations, folders and users live in the workspace, so a settings window opened over a
        // warm workspace must keep pace with them. The other pages read preferences and build fresh.
        _workspace.Changed += OnWorkspaceChanged;
        // Without this the workspace would keep the pages alive and refill controls of a closed
        // window.
        owner.Closed += (_, _) => _workspace.Changed -= OnWorkspaceChanged;
    }

    public SettingsPanel Panel { get; }

    public void Select(SettingsSection section) => Panel.Select(section.ToString());

    /// <summary>The visible page, parsed back into its enum. Falling back to General keeps this
    /// safe if a page is ever added without its Id.</summary>
    public SettingsSection Section =>
        Enum.TryParse(Panel.SelectedId, out SettingsSection section) ? section : SettingsSection.General;

    /// <summary>
    /// Pages are built on demand through this switch; any section not listed, About included, falls
    /// to the About page.
    /// </summary>
    FrameworkElement Build(SettingsSection section) => section switch
    {
        SettingsSection.General     => GeneralPage(),
        SettingsSection.Connections => ConnectionsPage(),
        SettingsSection.Sessions    => SessionsPage(),
        SettingsSection.Users       => UsersPage(),
        _                           => AboutPage()
    };

    static FrameworkElement AboutPage()
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentUICulture;
        var links = new List<UIElement>
        {
            Link("belsarel.com",                 Website.Url(Website.Page.Home, culture)),
            Link(GlobalStrings.About_WhatsNew, Website.Url(Website.Page.WhatsNew, culture)),
            Link(GlobalStrings.About_Support,  Website.Url(Website.Page.Support, culture)),
        };
        // The review link appears only while no review has been sent and a review service exists.
        if (!Preferences.Shared.ReviewSent && DirectApp.Reviews != null)
            links.Add(SettingsParts.LinkLine(GlobalStrings.Review_WindowTitle, ReviewWindow.ShowSingle,
                                             null, true, null, false));
        links.Add(Link(GlobalStrings.Settings_BuyCoffee, CoffeeLink.Address));
        links.Add(Link(GlobalStrings.About_Help, Website.Url(Website.Page.Help, culture)));
        links.Add(SettingsParts.LinkLine(GlobalStrings.About_Acknowledgements, AcknowledgementsWindow.ShowSingle,
                                         null, true, null, false));

        return SettingsParts.About(
            AppIcons.Logo,
            "BelsaRel Connect",
            string.Format(culture, GlobalStrings.About_Version, AppInfo.Version),
            GlobalStrings.About_Description,
            new UIElement[]
            {
                SettingsParts.Group(GlobalStrings.Settings_Links, links.ToArray()),
                SettingsParts.Group(GlobalStrings.Settings_Privacy, new UIElement[]
                {
                    SettingsParts.Row(GlobalStrings.About_FeaturePasswords, GlobalStrings.Settings_PrivacyText, null),
                    Link(GlobalStrings.About_PrivacyPolicy, Website.Url(Website.Page.Privacy, culture)),
                }),
                SettingsParts.Note(AppInfo.Copyright),
                SettingsParts.Note(GlobalStrings.About_MadeInSwitzerland),
            });
    }

    /// <summary>Refills the lists that show workspace content when something is added, renamed or
    /// removed elsewhere.</summary>
    void OnWorkspaceChanged()
    {
        // Each refill is null until its page has been built, so pages never opened are skipped.
        FillLocations?.Invoke();
        FillNewConnection?.Invoke();
        FillUsers?.Invoke(null);
    }

    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General     => GlobalStrings.Settings_General,
        SettingsSection.Connections => GlobalStrings.Settings_Connections,
        SettingsSection.Sessions    => GlobalStrings.Settings_Sessions,
        SettingsSection.Users       => GlobalStrings.Settings_Users,
        _                           => GlobalStrings.Settings_About
    };

    // Segoe MDL2 Assets code points.
    static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General     => "\uE713",
        SettingsSection.Connections => "\uE7F4",
        SettingsSection.Sessions    => "\uE737",
        SettingsSection.Users       => "\uE716",
        _                           => "\uE946"
    };

    // ---- Building blocks ------------------------------------------------------

    static ComboBox Choice<T>(IEnumerable<(string Text, T Value)> items, T current,
                              Action<T> chosen, double width = 260)
    {
        // When current matches no item, the box opens with nothing selected.
        var box = new ComboBox { Width = width };
        foreach ((string text, T value) in items)
        {
            var item = new ComboBoxItem { Content = text, Tag = value };
            box.Items.Add(item);
            // Selecting during the fill happens before the handler below is attached, so the
            // initial value is not written back.
            if (EqualityComparer<T>.Default.Equals(value, current)) box.SelectedItem = item;
        }
        box.SelectionChanged += (_, _) =>
        {
            // Items whose Tag is not a T are ignored rather than passed on.
            if (box.SelectedItem is ComboBoxItem item && item.Tag is T value) chosen(value);
        };
        return box;
    }

    static Button Button(string title, Action click)
    {
        var button = new Button { Content = title, MinWidth = 80, Margin = new(8, 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

}
