/*
 * Builds a modal WPF window that asks for a username and password, or a password alone, and
 * returns a SignIn or null when the user cancels or closes it. Ask and AskPassword first defer to
 * thread-static hooks, then build the dialog, attach an owner when one is found and show it
 * modally. The Connect handler stores a result only when Result accepts the input. The remember
 * checkbox is re-evaluated on every username edit, so it is enabled only while the typed name fits
 * the name the remembered password belongs to. Internal factories and properties expose the
 * controls without showing the window.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RemoteConnections.Foundation;
using RemoteConnections.Main;
using RemoteConnections.Resources;

namespace RemoteConnections.Sessions;

/// <summary>Asks for credentials that are not configured, optionally remembering the password.</summary>
public sealed class SignInDialog : Window
{
    readonly TextBox _user;
    readonly PasswordBox _password;
    readonly CheckBox _remember;
    readonly bool _userOptional;
    /// <summary>
    /// Username the remembered password belongs to: null hides the checkbox, and AnyUser keeps it
    /// enabled whatever is typed.
    /// </summary>
    readonly string? _rememberFor;
    /// <summary>
    /// Set only by Connect after Result succeeds, so it stays null on Cancel or when the window is
    /// closed; that null is what Ask returns.
    /// </summary>
    SignIn? _result;

    /// <summary>
    /// Each thread has its own hook; when it is set, Ask returns its answer to the message and
    /// never builds a window.
    /// </summary>
    [ThreadStatic]
    internal static Func<string, SignIn?>? Answer;
    /// <summary>
    /// Passed as rememberFor to mean the password applies to any username; ShowRemember detects it
    /// by plain string equality.
    /// </summary>
    internal const string AnyUser = "\0any user";

    /// <summary>Replaces the password dialog with an answer to the prompt. Tests only.</summary>
    [ThreadStatic]
    internal static Func<string, SignIn?>? PasswordAnswer;

    /// <summary>Forwards to the full overload, remembering the password for any user.</summary>
    [Obsolete("Use SignIns.Ask: it keeps a remembered password under the right key for the kind of connection.")]
    public static SignIn? Ask(Window? owner, string server, string user, string message)
        => Ask(owner, server, user, message, false, AnyUser);

    /// <summary>
    /// Asks for credentials. <paramref name="userOptional"/> allows an empty username and keeps a
    /// typed username as the prefilled one; <paramref name="rememberFor"/> is the username the
    /// remembered password applies to -- the empty string for a password that needs no username,
    /// null when it can not be remembered at all, <see cref="AnyUser"/> when it applies to any.
    /// </summary>
    public static SignIn? Ask(Window? owner, string server, string user, string message,
                              bool userOptional, string? rememberFor, string? userHint = null)
    {
        // The hook is checked first, so an answered call never reaches Headless.Check or creates a
        // window.
        if (Answer is not null)
            return Answer(message);
        Headless.Check(message);
        var dialog = new SignInDialog(server, user, message, userOptional, rememberFor, userHint, false);
        var dialogOwner = RemoteConnections.Foundation.WindowClosing.Owner(owner);
        if (dialogOwner is not null)
        {
            dialog.Owner = dialogOwner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // ShowDialog blocks until the window closes, so _result is read only after Connect or
        // Cancel.
        dialog.ShowDialog();
        return dialog._result;
    }

    /// <summary>
    /// Asks for only a password, remembered for the connection rather than per username
    /// when <paramref name="canRemember"/> is set.
    /// </summary>
    public static SignIn? AskPassword(Window? owner, string connectionName, string prompt, bool canRemember)
    {
        if (PasswordAnswer is not null)
            return PasswordAnswer(prompt);
        Headless.Check(prompt);
        // Password-only mode passes an empty username and makes it optional, so Result accepts ""
        // and focus starts on the password. canRemember becomes AnyUser, because the hidden
        // username box can never match a specific name.
        var dialog = new SignInDialog(connectionName, "", prompt, true,
            canRemember ? AnyUser : null, null, true);
        var dialogOwner = RemoteConnections.Foundation.WindowClosing.Owner(owner);
        if (dialogOwner is not null)
        {
            dialog.Owner = dialogOwner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        dialog.ShowDialog();
        return dialog._result;
    }

    SignInDialog(string server, string user, string message, bool userOptional,
                 string? rememberFor, string? userHint, bool passwordOnly)
    {
        _user = new TextBox { MinWidth = 340 };
        _password = new PasswordBox { MinWidth = 340 };
        _remember = new CheckBox { Content = Strings.SignIn_Remember, IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        _userOptional = userOptional;
        _rememberFor = rememberFor;

        // WPF does not apply a style keyed by the base Window type to a subclass, so the resource
        // is bound explicitly.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = AppInfo.Name;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        // In password-only mode the connection name is shown bare instead of being formatted into
        // the sign-in title.
        var heading = passwordOnly
            ? server
            : string.Format(CultureInfo.CurrentCulture, Strings.SignIn_Title, server);
        panel.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Margin = new Thickness(0, 0, 0, 14),
        });

        // Set even when the box is not displayed, because Result still reads and trims it.
        _user.Text = user;
        AutomationProperties.SetName(_user, Strings.Editor_User);
        if (!passwordOnly)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Strings.Editor_User,
                FontSize = 12,
                Opacity = .75,
                Margin = new Thickness(0, 0, 0, 4),
            });
            panel.Children.Add(userHint is { Length: > 0 } ? _user.WithHint(userHint) : _user);
        }
        Heading = heading;
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Editor_Password,
            FontSize = 12,
            Opacity = .75,
            Margin = new Thickness(0, 10, 0, 4),
        });
        AutomationProperties.SetName(_password, Strings.Editor_Password);
        panel.Children.Add(_password);
        // When rememberFor is null the box is collapsed, and ShowRemember also disables it, so
        // Result reports Remember as false.
        _remember.Visibility = rememberFor is null ? Visibility.Collapsed : Visibility.Visible;
        // Keeps the tooltip that explains why the box is disabled visible even though the box
        // cannot be clicked.
        ToolTipService.SetShowOnDisabled(_remember, true);
        _user.TextChanged += (_, _) => ShowRemember();
        // Runs once here so the enabled state and tooltip match the prefilled username before any
        // typing.
        ShowRemember();
        panel.Children.Add(_remember);

        var connect = new Button
        {
            Content = Strings.Editor_Connect,
            MinWidth = 96,
            IsDefault = true,
        };
        // Without an Application or that resource, the button keeps its default style.
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style style)
            connect.Style = style;
        // When the input is incomplete, Result returns null and the dialog stays open without a
        // message.
        connect.Click += (_, _) =>
            {
                var signedIn = Result();
                if (signedIn is null)
                    return;
                _result = signedIn;
                WindowClosing.CloseSafely(this);
            };
        var cancel = new Button { Content = Strings.Dialog_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        cancel.Click += (_, _) => WindowClosing.CloseSafely(this);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(connect);
        buttons.Children.Add(cancel);
        var footer = new Border
        {
            Child = buttons,
            Padding = new Thickness(24, 16, 24, 16),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 128, 128, 128)),
        };
        var grid = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        grid.Children.Add(footer);
        grid.Children.Add(panel);
        Content = grid;

        // Starts on the password when a username is prefilled or not required. For example, user
        // "" with userOptional false focuses the username box.
        InitialFocus = user.Length > 0 || userOptional ? _password : _user;
        Loaded += (_, _) => System.Windows.Input.Keyboard.Focus(InitialFocus);
    }

    internal Control InitialFocus { get; }
    /// <summary>
    /// The box is only added to the panel outside password-only mode, so a non-null Parent,
    /// including a hint wrapper, means it is displayed.
    /// </summary>
    internal bool UserShown => _user.Parent is not null;
    internal TextBox UserBox => _user;
    internal PasswordBox PasswordBox => _password;
    internal CheckBox RememberBox => _remember;
    internal string Heading { get; }
    internal SignIn? Typed => Result();

    /// <summary>
    /// With rememberFor "Admin", typing " admin " trims and matches case-insensitively, so the box
    /// is enabled with no tooltip. Typing "bob" disables it and sets a tooltip naming Admin. With
    /// rememberFor "", only an empty username matches, and the tooltip uses the no-user text.
    /// </summary>
    void ShowRemember()
    {
        // The password is remembered for one username: switching to another turns the offer off.
        var forThis = _rememberFor == AnyUser
            || _rememberFor is not null && string.Equals(_user.Text.Trim(), _rememberFor, StringComparison.OrdinalIgnoreCase);
        _remember.IsEnabled = forThis;
        _remember.ToolTip = forThis || _rememberFor is null
            ? null
            : string.Format(CultureInfo.CurrentCulture, Strings.SignIn_RememberOwnUser,
                _rememberFor.Length == 0 ? Strings.Editor_UserNone : _rememberFor);
    }

    /// <summary>
    /// Returns null when a required username is blank or the password is empty. The password is
    /// used untrimmed. Remember is true only when the box is both enabled and checked.
    /// </summary>
    SignIn? Result()
    {
        var user = _user.Text.Trim();
        if (!_userOptional && user.Length == 0 || _password.Password.Length == 0)
            return null;
        return new SignIn(user, _password.Password, _remember.IsEnabled && _remember.IsChecked == true);
    }

    /// <summary>
    /// Builds the dialog with an empty message and without showing it, so tests can drive its
    /// controls directly.
    /// </summary>
    internal static SignInDialog Make(string server, string user, bool userOptional, string? rememberFor, string? userHint = null)
        => new SignInDialog(server, user, "", userOptional, rememberFor, userHint, false);

    /// <summary>
    /// Builds the window the same way AskPassword does, but without showing it.
    /// </summary>
    internal static SignInDialog MakePasswordQuestion(string connectionName, string prompt, bool canRemember)
        => new SignInDialog(connectionName, "", prompt, true, canRemember ? AnyUser : null, null, true);
}
