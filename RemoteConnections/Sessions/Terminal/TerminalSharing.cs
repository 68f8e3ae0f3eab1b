using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteConnections.Core.Terminal;
using RemoteConnections.Foundation;
using Strings = RemoteConnections.Resources.Strings;

namespace RemoteConnections.Sessions.Terminal;

/// <summary>
/// Typing into all terminals: which open terminal sessions take what is typed in any of them,
/// the bar that says so on each, and the question before a paste of several lines goes to all.
/// </summary>
internal static class TerminalSharing
{
    private static readonly TypeInAll<TerminalSessionView> s_all = new();

    static TerminalSharing()
    {
        s_all.Changed += Show;
        // A session that closed is dropped, and with it the feature when too few are left.
        SessionManager.Shared.Changed += () => s_all.Keep(view => Views(SessionManager.Shared.Sessions).Contains(view));
    }

    /// <summary>Turns typing into all off when it is on; else on for the picked terminal
    /// sessions, or every open one when fewer than two are picked, the one in front first.</summary>
    public static void Toggle(IEnumerable<Session> picked)
    {
        if (s_all.IsOn) { s_all.TurnOff(); return; }
        var manager = SessionManager.Shared;
        IEnumerable<Session> order = manager.Active is { } active ? [active, .. manager.Sessions.Where(s => s != active)] : manager.Sessions;
        s_all.TurnOn(TypeInAll<TerminalSessionView>.Candidates(Views(picked), Views(order)));
    }

    /// <summary>While typing into all is on, the tree's selection moves it: a connection picked or
    /// dropped under CTRL is added or taken out, and those the selection gains with SHIFT or Select
    /// All are added. <paramref name="order"/> is every session in the tree's order.</summary>
    public static void Follow(IEnumerable<Session> added, IEnumerable<Session> removed, IEnumerable<Session> order)
    {
        if (!s_all.IsOn) return;
        var list = Views(order);
        var grown = Views(added);
        ModifierKeys modifiers = System.Windows.Input.Keyboard.Modifiers;
        bool control = modifiers.HasFlag(ModifierKeys.Control);
        if (modifiers.HasFlag(ModifierKeys.Shift) || control && grown.Count > 1)
            s_all.Include(grown, list);
        else if (control && Views(added.Concat(removed)) is [var one])
            s_all.Toggle(one, list);
    }

    /// <summary>The terminal views of these sessions, in their order.</summary>
    private static List<TerminalSessionView> Views(IEnumerable<Session> sessions) =>
        [.. sessions.OfType<HostedSession>().Select(s => s.Content).OfType<TerminalSessionView>()];

    /// <summary>What was typed in <paramref name="source"/>: to it and, while it takes input itself,
    /// to every other included terminal that takes input now; an answer to its own question or
    /// sign-in stays in it. A paste of several lines is asked about first.</summary>
    private static void Send(TerminalSessionView source, TerminalInput input)
    {
        var targets = s_all.Targets(source).Where(view => view == source || source.SharesInput && view.SharesInput).ToList();
        if (TypeInAll<TerminalSessionView>.AsksBeforePaste(input, targets.Count)
            && MessageDialog.Ask(Window.GetWindow(source.View), Strings.TypeInAll_PasteTitle, Strings.TypeInAll_PasteText, MessageBoxImage.Question,
                MessageBoxResult.Cancel, (Strings.Terminal_Paste, MessageBoxResult.OK), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.OK)
            return;
        foreach (var view in targets) view.Receive(input, here: view == source);
    }

    /// <summary>Each included terminal sends what is typed through here and shows the bar; the
    /// others type only into themselves.</summary>
    private static void Show()
    {
        foreach (var view in Views(SessionManager.Shared.Sessions))
        {
            if (!s_all.Includes(view))
            {
                view.Typed = null;
                view.ShowBar(null);
                continue;
            }
            view.Typed = input => Send(view, input);
            var window = Window.GetWindow(view.View);
            bool elsewhere = s_all.Included.Any(other => Window.GetWindow(other.View) != window);
            view.ShowBar(Bar(elsewhere ? Strings.TypeInAll_BarElsewhere : Strings.TypeInAll_Bar));
        }
    }

    private static Border Bar(string text)
    {
        var layout = new DockPanel();
        var off = new Button { Content = Strings.TypeInAll_TurnOff, MinWidth = 100, Margin = new Thickness(4, 0, 4, 0) };
        off.Click += (_, _) => s_all.TurnOff();
        DockPanel.SetDock(off, Dock.Right);
        layout.Children.Add(off);
        layout.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var bar = new Border { Child = layout, Padding = new Thickness(16, 6, 12, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        bar.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
        bar.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        return bar;
    }
}
