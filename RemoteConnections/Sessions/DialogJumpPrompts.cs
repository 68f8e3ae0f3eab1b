/*
 * Answers a jump route's questions about unknown host keys and passwords with dialogs. OnUi runs
 * each dialog on the dispatcher's thread, whether the caller is already on it or in the
 * background. Each question is recorded in Asked before its dialog opens. Saved passwords are read
 * from and written to CredentialStore directly, without the dispatcher.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using RemoteConnections.Core;
using RemoteConnections.Foundation;
using RemoteConnections.Platform;
using RemoteConnections.Resources;

namespace RemoteConnections.Sessions;

/// <summary>
/// The jump route's answers, in windows. The questions arrive in the background and are asked
/// on the UI thread.
/// </summary>
internal sealed class DialogJumpPrompts : RemoteConnections.Files.IJumpPrompts
{
    /// <summary>
    /// Called each time a dialog opens, so the window current at that moment becomes the owner.
    /// </summary>
    private readonly Func<Window> owner;
    private readonly Dispatcher dispatcher;

    public DialogJumpPrompts(Func<Window> owner, Dispatcher dispatcher)
    {
        this.owner = owner;
        this.dispatcher = dispatcher;
        Asked = new List<string>();
    }

    /// <summary>
    /// Holds entries such as "key host" or "password name" in the order the questions were asked;
    /// writers lock the list itself.
    /// </summary>
    internal List<string> Asked { get; }

    public bool TrustNewKey(RemoteConnections.Files.JumpKeyQuestion question) => OnUi(() =>
    {
        lock (Asked) Asked.Add("key " + question.Host);
        // Only the trust-always button gives true; Cancel, which is also the default result, gives
        // false.
        return MessageDialog.Ask(owner(), TrustTitle(question), TrustText(question),
            MessageBoxImage.Warning, MessageBoxResult.Cancel,
            (Strings.Certificate_TrustAlways, MessageBoxResult.Yes), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)) == MessageBoxResult.Yes;
    }, false);

    /// <summary>The title of the question about the key of a jump host not yet known.</summary>
    internal static string TrustTitle(RemoteConnections.Files.JumpKeyQuestion question) =>
        string.Format(CultureInfo.CurrentCulture, Strings.Certificate_Unverified, KnownHosts(question.Host, question.Port));

    /// <summary>The question's text, with the key's type and fingerprint.</summary>
    internal static string TrustText(RemoteConnections.Files.JumpKeyQuestion question) =>
        Strings.HostKey_UnknownText + "\n\n" + string.Format(CultureInfo.CurrentCulture, Strings.Certificate_Fingerprint,
            (RemoteConnections.Core.Terminal.KnownHosts.DisplayType(question.KeyType) + " " + question.Fingerprint).Trim());

    public string? SavedPassword(string key) => CredentialStore.Password(key);

    public RemoteConnections.Files.JumpPassword? AskPassword(RemoteConnections.Core.JumpHop hop, string? serverPrompt, bool canRemember) => OnUi(() =>
    {
        lock (Asked) Asked.Add("password " + hop.Name);
        // An empty hop user falls back to the local account name, which is used only in the prompt
        // text.
        string user = hop.User.Length > 0 ? hop.User : Environment.UserName;
        string question = serverPrompt is { Length: > 0 } asked ? asked
            : string.Format(CultureInfo.CurrentCulture, Strings.Terminal_PasswordPrompt, user, hop.Host);
        SignIn? sign = SignInDialog.AskPassword(owner(), hop.Name, question, canRemember);
        // A null sign-in means the dialog was cancelled, and null is passed back as the answer.
        return sign is null ? null : new RemoteConnections.Files.JumpPassword(sign.Password, sign.Remember);
    }, null);

    public void SavePassword(string key, string password) => CredentialStore.Set(key, password);

    /// <summary>
    /// Builds the known-hosts style name: port 22 gives "host", port 2222 gives "[host]:2222".
    /// </summary>
    private static string KnownHosts(string host, int port) =>
        port == 22 ? host : "[" + host + "]:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private T OnUi<T>(Func<T> ask, T cancelled)
    {
        // Off the dispatcher thread, Invoke blocks the caller until the dialog closes. If the
        // dispatcher fails or the invocation is cancelled, the caller gets the cancelled value
        // instead of an exception.
        try { return dispatcher.CheckAccess() ? ask() : dispatcher.Invoke(ask); }
        catch (Exception error) when (error is InvalidOperationException or TaskCanceledException or OperationCanceledException) { return cancelled; }
    }
}
