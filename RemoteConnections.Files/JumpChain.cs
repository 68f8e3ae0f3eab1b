using System.Net.Sockets;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RemoteConnections.Files;

/// <summary>A chain of signed-in SSH hops. Each hop after the first is reached through a tunnel on the one before it.</summary>
public sealed class JumpChain : IDisposable
{
    /// <summary>
    /// How long one hop's connect may take before it counts as unanswered, separate from the
    /// timeout handed to SSH.NET.
    /// </summary>
    public static TimeSpan ConnectWait { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>The connection timeout given to each hop.</summary>
    public static TimeSpan StepWait { get; set; } = TimeSpan.FromSeconds(30);

    private readonly List<SshClient> _clients = [];
    private readonly List<JumpTunnel> _tunnels = [];
    private readonly Lock _lock = new();
    private volatile bool _disposed;

    private JumpChain(IReadOnlyList<JumpHop> hops) => Hops = hops;

    public IReadOnlyList<JumpHop> Hops { get; }
    public bool IsConnected
    {
        get { lock (_lock) return !_disposed && _clients.Count == Hops.Count && _clients.All(c => c.IsConnected); }
    }

    /// <summary>Signs in at each of the hops in order. On failure or cancellation nothing is left connected.</summary>
    public static JumpChain Open(IReadOnlyList<JumpHop> hops, KnownHosts knownHosts, string home, IJumpPrompts prompts, CancellationToken cancel)
    {
        if (hops.Count == 0)
            throw new ArgumentException("A jump chain needs a jump host.", nameof(hops));

        var chain = new JumpChain(hops);
        // Cancelling disposes the chain from whichever thread cancels, which tears down a connect
        // that is still in progress.
        using var stop = cancel.Register(chain.Dispose);
        try
        {
            JumpTunnel? way = null;
            for (var i = 0; i < hops.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var client = chain.SignIn(hops[i], way, knownHosts, home, prompts, cancel);
                lock (chain._lock)
                {
                    // Dispose may have run while this hop was signing in; the new client is
                    // released here because Dispose has already emptied the list and will not see
                    // it.
                    if (chain._disposed) { Release(client); cancel.ThrowIfCancellationRequested(); throw new OperationCanceledException(); }
                    chain._clients.Add(client);
                }
                // The next hop is reached through a gated tunnel on this one, so only the connect
                // made by SignIn can use it.
                if (i + 1 < hops.Count)
                    way = chain.Tunnel(hops[i + 1].Host, hops[i + 1].Port, gated: true);
            }
            return chain;
        }
        catch
        {
            chain.Dispose();
            throw;
        }
    }

    // MARK: - One hop

    /// <summary>
    /// Signs in at one hop with its keys and its stored password, or with the server's own prompts put to the user when no password is stored. If that is refused the user is
    /// asked for a password up to three times. Only a password that works is remembered.
    /// </summary>
    private SshClient SignIn(JumpHop hop, JumpTunnel? way, KnownHosts knownHosts, string home, IJumpPrompts prompts, CancellationToken cancel)
    {
        // With no user set, the local account name is used and no saved password is looked up for
        // it.
        var account = hop.User.Length > 0 ? hop.User : System.Environment.UserName;
        var keys = KeyFiles(hop, home);
        var saved = hop.User.Length > 0 ? prompts.SavedPassword(hop.PasswordKey) : null;
        var hostCheck = new HostKeyCheck(knownHosts, prompts, hop.Name, hop.Host, hop.Port);

        var methods = new List<AuthenticationMethod>();
        if (keys.Count > 0) methods.Add(new PrivateKeyAuthenticationMethod(account, [..keys]));
        var cancelled = false;
        if (saved != null)
            methods.AddRange(PasswordMethods(hop, account, saved, prompts, () => cancelled = true));
        else
            methods.Add(AskingInteractive(account, hop, prompts, () => cancelled = true));

        // A stored password is tried straight away; without one the server's prompts go to the user.
        var first = TryConnect(hop, way, account, methods, hostCheck, cancel, out var denied);
        if (first != null) return first;
        // A refused host key or a prompt the user dismissed ends the hop without asking for a
        // password.
        if (hostCheck.Cancelled || cancelled) throw new JumpChainException(JumpFailure.Cancelled, hop);

        // The methods the server still allows after the failure; if neither password method is
        // among them, asking the user would be pointless.
        var offered = methods.SelectMany(m => m.AllowedAuthentications ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
        if (offered.Count > 0 && !offered.Contains("password") && !offered.Contains("keyboard-interactive"))
            throw new JumpChainException(JumpFailure.Refused, hop, "Permission denied (" + string.Join(",", offered) + ").");

        // Three typed passwords at most, then the last refusal message is reported.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var typed = prompts.AskPassword(hop, null, hop.User.Length > 0);
            cancel.ThrowIfCancellationRequested();
            if (typed == null) throw new JumpChainException(JumpFailure.Cancelled, hop);

            // Each attempt builds fresh methods so the typed password is answered without any
            // saved one.
            var client = TryConnect(hop, way, account, [.. PasswordMethods(hop, account, typed.Password, prompts, () => cancelled = true)], hostCheck, cancel, out denied);
            if (client != null)
            {
                if (typed.Remember && hop.User.Length > 0 && typed.Password.Length > 0)
                    // Only a password that works is written over the saved one.
                    prompts.SavePassword(hop.PasswordKey, typed.Password);
                return client;
            }
            if (hostCheck.Cancelled || cancelled) throw new JumpChainException(JumpFailure.Cancelled, hop);
        }
        throw new JumpChainException(JumpFailure.Refused, hop, denied);
    }

    /// <summary>
    /// Password and keyboard-interactive. Other prompts (a one-time code, say) go to the user rather than being answered with the saved password.
    /// </summary>
    private static IEnumerable<AuthenticationMethod> PasswordMethods(JumpHop hop, string user, string password, IJumpPrompts prompts, Action cancelled)
    {
        var interactive = new KeyboardInteractiveAuthenticationMethod(user);
        var sent = false;
        var stop = false;
        interactive.AuthenticationPrompt += (_, e) =>
        {
            foreach (var item in e.Prompts)
            {
                // Once the user has cancelled, the remaining prompts in this round get empty
                // answers so the exchange ends.
                if (stop) { item.Response = ""; continue; }

                // The saved password is sent once, to a hidden prompt that asks for it; a repeat
                // prompt goes to the user, so a wrong password is never sent twice.
                if (!sent && !item.IsEchoed && IsPasswordPrompt(item.Request))
                {
                    item.Response = password;
                    sent = true;
                    continue;
                }
                var answered = prompts.AskPassword(hop, item.Request.Trim(), canRemember: false);
                if (answered != null) { item.Response = answered.Password; continue; }
                stop = true;
                cancelled();
                item.Response = "";
            }
        };
        // The plain password method is listed first; keyboard-interactive is the fallback for
        // servers that only offer that.
        return [new PasswordAuthenticationMethod(user, password), interactive];
    }

    /// <summary>A prompt for the account's password, not for something this app has no password for.</summary>
    public static bool IsPasswordPrompt(string request)
        => request.Contains("password", StringComparison.OrdinalIgnoreCase)
           && !request.Contains("new password", StringComparison.OrdinalIgnoreCase)
           && !request.Contains("passphrase", StringComparison.OrdinalIgnoreCase);

    /// <summary>Keyboard-interactive for a hop with no stored password; every prompt goes to the user.</summary>
    private static KeyboardInteractiveAuthenticationMethod AskingInteractive(string user, JumpHop hop, IJumpPrompts prompts, Action cancelled)
    {
        var interactive = new KeyboardInteractiveAuthenticationMethod(user);
        var stop = false;
        interactive.AuthenticationPrompt += (_, e) =>
        {
            foreach (var item in e.Prompts)
            {
                if (stop) { item.Response = ""; continue; }
                var answered = prompts.AskPassword(hop, item.Request.Trim(), canRemember: false);
                if (answered == null) { stop = true; cancelled(); }
                item.Response = answered?.Password ?? "";
            }
        };
        return interactive;
    }

    private SshClient? TryConnect(JumpHop hop, JumpTunnel? way, string user, IReadOnlyList<AuthenticationMethod> methods, HostKeyCheck check, CancellationToken cancel, out string denied)
    {
        denied = "";
        // Through a tunnel the connection goes to the local listener, but the host key is still
        // checked against the hop's own host and port.
        var info = new ConnectionInfo(way?.Host ?? hop.Host, way?.Port ?? hop.Port, user, [..methods])
        {
            Timeout = StepWait,
            RetryAttempts = 1,
        };
        SshFileEngine.Restrict(info, hop.Legacy);
        // Preferring recorded key types keeps a host with several keys from sending one that would
        // read as unknown.
        HostKeyCheck.PreferKnownTypes(info, check.Store, hop.Host, hop.Port);

        var client = new SshClient(info)
        {
            // So a hop gone quiet is noticed while something is tunnelling through it.
            KeepAliveInterval = TimeSpan.FromSeconds(30),
        };
        client.HostKeyReceived += (_, e) => check.Check(e);

        try
        {
            // Announced before connecting so the gated tunnel admits exactly this connection.
            way?.Expect();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(ConnectWait);
            try { client.ConnectAsync(deadline.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw new SshOperationTimeoutException("The server did not answer in time."); }
            return client;
        }
        catch (SshAuthenticationException failed)
        {
            // A refused sign-in returns null so the caller can ask for a password; other failures
            // throw.
            denied = failed.Message;
            Release(client);
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Release(client);
            // The causes are checked in this order because a refused key or a tunnel fault
            // surfaces as a plain connection error.
            if (check.Cancelled) throw new JumpChainException(JumpFailure.Cancelled, hop);
            if (check.Issue is {} issue) throw new JumpChainException(JumpFailure.HostKeyChanged, hop, error.Message, error) { HostKey = issue };
            if (way?.LastError is {} tunnelError) throw new JumpChainException(JumpFailure.Unreachable, hop, tunnelError.Message, error);

            throw error switch
            {
                // Nothing answered on the other end.
                SocketException or SshOperationTimeoutException or ProxyException => new JumpChainException(JumpFailure.Unreachable, hop, error.Message, error),
                SshConnectionException when way != null => new JumpChainException(JumpFailure.Unreachable, hop, error.Message, error),
                _ => new JumpChainException(JumpFailure.Failed, hop, error.Message, error),
            };
        }
        catch
        {
            Release(client);
            throw;
        }
    }

    private static List<IPrivateKeySource> KeyFiles(JumpHop hop, string home)
    {
        // A named identity file is the only key tried; otherwise every default key file that
        // exists is.
        List<string> chosen = SshFile.KeyFileHere(hop.IdentityFile, home) is {} key
            ? [key]
            : SshAlgorithms.DefaultKeyFiles(home).Where(File.Exists).ToList();

        var sources = new List<IPrivateKeySource>();
        foreach (var path in chosen)
        {
            try { sources.Add(new SshFileEngine.KeySignatures(new PrivateKeyFile(path), hop.Legacy)); }
            catch (Exception error) when (error is SshException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException) { }
        }
        return sources;
    }

    // MARK: - Tunnelling

    /// <summary>Disconnects and disposes a client, ignoring what a client that is already gone throws.</summary>
    private static void Release(BaseClient client)
    {
        try { if (client.IsConnected) client.Disconnect(); }
        catch (Exception error) when (error is SshException or SocketException or ObjectDisposedException or InvalidOperationException) { }
        client.Dispose();
    }

    /// <summary>A local tunnel through the last hop. Gated until a connection of our own is going to use it.</summary>
    public JumpTunnel Tunnel(string host, int port, bool gated)
    {
        SshClient last;
        // The client is picked up under the lock, but the tunnel starts outside it; the second
        // check catches a Dispose in between.
        lock (_lock) { ObjectDisposedException.ThrowIf(_disposed, this); last = _clients[^1]; }
        var tunnel = JumpTunnel.Local(last, host, port, gated);
        lock (_lock)
        {
            if (_disposed) { tunnel.Dispose(); throw new ObjectDisposedException(nameof(JumpChain)); }
            _tunnels.Add(tunnel);
        }
        return tunnel;
    }

    public JumpTunnel Socks()
    {
        SshClient last;
        lock (_lock) { ObjectDisposedException.ThrowIf(_disposed, this); last = _clients[^1]; }
        var tunnel = JumpTunnel.Dynamic(last);
        lock (_lock)
        {
            if (_disposed) { tunnel.Dispose(); throw new ObjectDisposedException(nameof(JumpChain)); }
            _tunnels.Add(tunnel);
        }
        return tunnel;
    }

    public void Dispose()
    {
        List<JumpTunnel> tunnels;
        List<SshClient> clients;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            tunnels = [.. _tunnels];
            clients = [.. _clients];
            _tunnels.Clear();
            _clients.Clear();
        }
        // The tunnels go first, then the clients from the last hop back.
        foreach (var tunnel in tunnels) tunnel.Dispose();
        // Hops are released from the last back, since each later hop runs through a tunnel on the
        // one before it.
        clients.Reverse();
        foreach (var client in clients) Release(client);
    }
}
