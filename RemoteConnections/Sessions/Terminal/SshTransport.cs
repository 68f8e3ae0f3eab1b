using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using RemoteConnections.Files;
using RemoteConnections.Platform;
using RemoteConnections.Resources;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RemoteConnections.Sessions.Terminal;

/// <summary>The SSH pipe: a shell on the server, signed in with the keys, the saved or typed
/// password or the server's own questions, which are asked in the terminal.</summary>
internal sealed class SshTransport : ITerminalTransport
{
	/// <summary>Keystrokes go through this queue, so only the write loop writes to the shell and a
	/// full window on the server never holds up the UI thread.</summary>
	private readonly Channel<byte[]> _writes = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
	private readonly CancellationTokenSource _stop = new();
	private readonly KnownHosts _knownHosts = KnownHosts.ForUser();
	private SshClient? _client;
	private ShellStream? _shell;
	private IReadOnlyList<ForwardedPort> _forwards = [];
	private JumpChain? _chain;
	private JumpTunnel? _way;
	private HostKeyCheck? _hostCheck;
	private HostKeyIssue? _hostKeyIssue;
	/// <summary>Where the host key notes of the connect under way go.</summary>
	private ITerminalPrompter? _prompter;
	private volatile bool _stopping;
	private bool _keyRefused, _cancelled, _answered;
	private int _ended;
	private string _host = "";
	private int _port;

	/// <summary>How long the sign-in may wait, questions in the terminal included.</summary>
	private static readonly TimeSpan SignInWait = TimeSpan.FromMinutes(5);

	/// <summary>The folder the ~ of key files stands for, and where the default keys are looked
	/// for under .ssh.</summary>
	public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	/// <summary>The path through the jump hosts; null without any.</summary>
	internal JumpTunnel? Way => _way;

	public event Action<byte[]>? Output;
	public event Action? Connected;
	public event Action<SessionEnd, string>? Ended;

	/// <summary>Connects, signs in and reads the shell, all off the UI thread; the questions on the
	/// way wait for their answers there.</summary>
	public Task ConnectAsync(TerminalTarget target, int columns, int rows, int width, int height, ITerminalPrompter prompter)
		=> Task.Run(() =>
		{
			try { Run(target, columns, rows, width, height, prompter); }
			catch (Exception ex) when (ex is SshException or SocketException or IOException or ObjectDisposedException or InvalidOperationException)
			{
				End(SessionEnd.Lost, ex.Message);
			}
		});

	private void Run(TerminalTarget target, int columns, int rows, int width, int height, ITerminalPrompter prompter)
	{
		_prompter = prompter;
		var host = target.Host.Trim();
		// A port outside 1 to 65535 falls back to the SSH default, 22.
		var port = target.Port is > 0 and < 65536 ? target.Port : 22;
		_host = host;
		_port = port;
		var user = target.User.Trim();
		if (user.Length == 0)
		{
			// Without a user name the server is asked as whom, as a terminal does; an empty answer
			// signs in as the local user.
			var asked = Ask(prompter, Strings.Terminal_LoginAs, echo: true);
			if (asked is null) { Cancelled(); return; }
			user = asked.Trim().Length > 0 ? asked.Trim() : Environment.UserName;
		}
		var keys = KeyFiles(target, prompter);
		if (keys is null) { Cancelled(); return; }
		var password = target.Password ?? (target.UseSavedPassword ? CredentialStore.Password(SshFile.PasswordKey(user, host)) : null);

		if (target.Hops.Count > 0 && !ThroughJumpHosts(target, host, port)) return;

		var methods = new List<AuthenticationMethod>();
		if (keys.Count > 0) methods.Add(new PrivateKeyAuthenticationMethod(user, [.. keys]));
		methods.AddRange(PasswordMethods(user, password, prompter));
		var client = TryConnect(target, host, port, user, methods, out var denied);
		// Refused: the person is asked for the password, three times at most, as OpenSSH does.
		for (var attempt = 0; client is null; attempt++)
		{
			// Stopped, or failed for another reason than the sign-in: nothing more to ask.
			if (_stopping || _ended != 0) return;
			if (_cancelled) { Cancelled(); return; }
			var offered = methods.SelectMany(m => m.AllowedAuthentications ?? []).Distinct(StringComparer.Ordinal).ToList();
			if (attempt == 3 || offered.Count > 0 && !offered.Contains("password") && !offered.Contains("keyboard-interactive"))
			{
				End(SessionEnd.Refused, denied);
				return;
			}
			// A password was already sent or typed once: this one is a second try.
			if (attempt > 0 || password is not null || _answered) prompter.Notice(Strings.Terminal_PermissionDeniedTryAgain);
			var typed = _stopping ? null : prompter.AskPasswordAsync(string.Format(CultureInfo.CurrentCulture, Strings.Terminal_PasswordPrompt, user, host), canRemember: true)?.GetAwaiter().GetResult();
			if (typed is null || _stopping) { Cancelled(); return; }
			methods = [.. PasswordMethods(user, typed.Password, prompter)];
			client = TryConnect(target, host, port, user, methods, out denied);
			// A password asked to be kept is kept once the server took it.
			if (client is not null && typed.Remember) CredentialStore.Set(SshFile.PasswordKey(user, host), typed.Password);
		}

		// The connection's own forwards; one that cannot start is told in the terminal.
		_forwards = SessionForwards.Start(client, target.Forwards, (_, warning) => prompter.Notice(warning));
		client.KeepAliveInterval = TimeSpan.FromSeconds(30);
		// Raised on SSH.NET's listener thread, which disposing the client waits for; the end is told from another.
		client.ErrorOccurred += (_, e) => Task.Run(() => End(SessionEnd.Lost, e.Exception.Message));
		var shell = client.CreateShellStream("xterm-256color", (uint)Math.Max(1, columns), (uint)Math.Max(1, rows), (uint)Math.Max(0, width), (uint)Math.Max(0, height), 64 * 1024);
		_shell = shell;
		if (_stopping) { Disconnect(); return; }
		Connected?.Invoke();
		_ = Task.Run(WriteLoop);
		ReadLoop(shell);
	}

	/// <summary>Asks in the terminal and waits; null when the question was cancelled.</summary>
	private string? Ask(ITerminalPrompter prompter, string prompt, bool echo)
	{
		if (_stopping) return null;
		string? answer = prompter.AskAsync(prompt, echo).GetAwaiter().GetResult();
		return _stopping ? null : answer;
	}

	private void Cancelled() => End(SessionEnd.Failed, Strings.Terminal_Cancelled);

	/// <summary>The keys to offer: the connection's own key file, which may ask for its
	/// passphrase, else the default ones that can be read. Null when a question was cancelled.</summary>
	private List<IPrivateKeySource>? KeyFiles(TerminalTarget target, ITerminalPrompter prompter)
	{
		var keys = new List<IPrivateKeySource>();
		if (SshFile.KeyFileHere(target.IdentityFile ?? "", Home) is not { } path)
		{
			foreach (var file in SshAlgorithms.DefaultKeyFiles(Home).Where(File.Exists))
			{
				// A default key that cannot be read, or needs a passphrase, is left out quietly.
				try { keys.Add(new SshFileEngine.KeySignatures(new PrivateKeyFile(file), target.Legacy)); }
				catch (Exception ex) when (IsKeyError(ex)) { }
			}
			return keys;
		}
		// The chosen key is the only one offered; when it is missing or unreadable that is said,
		// and the sign-in goes on with the password.
		if (!File.Exists(path)) { prompter.Notice(Strings.Terminal_KeyNotHere); return keys; }
		try
		{
			keys.Add(new SshFileEngine.KeySignatures(new PrivateKeyFile(path), target.Legacy));
			return keys;
		}
		catch (SshPassPhraseNullOrEmptyException) { }
		catch (Exception ex) when (IsKeyError(ex)) { prompter.Notice(Strings.Terminal_KeyUnreadable); return keys; }
		for (var attempt = 0; attempt < 3; attempt++)
		{
			var phrase = Ask(prompter, Strings.Terminal_PassphrasePrompt, echo: false);
			if (phrase is null) return null;
			try
			{
				keys.Add(new SshFileEngine.KeySignatures(new PrivateKeyFile(path, phrase), target.Legacy));
				return keys;
			}
			catch (Exception ex) when (IsKeyError(ex) || ex is SshPassPhraseNullOrEmptyException) { prompter.Notice(Strings.Terminal_BadPassphrase); }
		}
		return keys;
	}

	private static bool IsKeyError(Exception ex) => ex is SshException or IOException or UnauthorizedAccessException
		or ArgumentException or InvalidOperationException or NotSupportedException or CryptographicException;

	/// <summary>
	/// Password, then keyboard-interactive. A known password is sent once, to a hidden prompt that
	/// asks for it; every other question of the server is asked in the terminal. Without a password
	/// only keyboard-interactive is tried.
	/// </summary>
	private IEnumerable<AuthenticationMethod> PasswordMethods(string user, string? password, ITerminalPrompter prompter)
	{
		var interactive = new KeyboardInteractiveAuthenticationMethod(user);
		var sent = false;
		interactive.AuthenticationPrompt += (_, e) =>
		{
			foreach (var item in e.Prompts)
			{
				// Once a question was cancelled the rest get empty answers so the exchange ends.
				if (_cancelled) { item.Response = ""; continue; }
				if (password is not null && !sent && !item.IsEchoed && JumpChain.IsPasswordPrompt(item.Request))
				{
					item.Response = password;
					sent = true;
					continue;
				}
				var answer = Ask(prompter, item.Request, item.IsEchoed);
				if (answer is null) _cancelled = true;
				else _answered = true;
				item.Response = answer ?? "";
			}
		};
		return password is null ? [interactive] : [new PasswordAuthenticationMethod(user, password), interactive];
	}

	/// <summary>One connect and sign-in; null when the server refused the sign-in. Any other
	/// failure ends the session and throws nothing.</summary>
	private SshClient? TryConnect(TerminalTarget target, string host, int port, string user, List<AuthenticationMethod> methods, out string denied)
	{
		denied = "";
		// Through a tunnel the client dials the tunnel's local end; the host key is still checked
		// against the server's own name and port.
		var info = new ConnectionInfo(_way?.Host ?? host, _way?.Port ?? port, user, [.. methods])
		{
			// Through jump hosts a new host key is asked about inside the key exchange, whose wait
			// starts before the key comes, so that wait already gets the time for the answer.
			Timeout = _way is null ? TerminalTransports.ConnectWait : SignInWait,
		};
		SshFileEngine.Restrict(info, target.Legacy);
		HostKeyCheck.PreferKnownTypes(info, _knownHosts, host, port);
		var client = new SshClient(info);
		client.HostKeyReceived += (_, e) =>
		{
			CheckHostKey(target, host, port, e);
			// The server has answered; from here on the waits are for the person's answers.
			info.Timeout = SignInWait;
		};
		_client = client;
		if (_stopping) { client.Dispose(); return null; }
		try
		{
			// The tunnel is told a client is coming before it dials.
			_way?.Expect();
			client.Connect();
			return client;
		}
		catch (SshAuthenticationException ex)
		{
			denied = ex.Message;
			Release(client);
			return null;
		}
		catch (Exception ex) when (ex is SshException or SocketException or IOException or ObjectDisposedException or InvalidOperationException or TimeoutException)
		{
			Release(client);
			if (_stopping) return null;
			var failed = _way?.LastError;
			End(SessionEnd.Failed, _keyRefused ? Strings.Terminal_Cancelled
				: _hostKeyIssue is { Revoked: true } revoked ? string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyRevoked, host, revoked.File, revoked.Line)
				: _hostKeyIssue is { } issue ? string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyChanged, host, issue.KeyType, issue.Fingerprint, issue.File, issue.Line)
				// Nothing in common to talk with: older algorithms may help.
				: ex is SshConnectionException { DisconnectReason: Renci.SshNet.Messages.Transport.DisconnectReason.KeyExchangeFailed } && !target.Legacy ? Strings.Terminal_TryLegacy
				: failed is not null ? string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach, host, port, failed.Message)
				: ex is SocketException or SshOperationTimeoutException or ProxyException
					? string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach, host, port, ex is SshOperationTimeoutException ? Strings.Terminal_TimedOut : ex.Message)
				: ex.Message);
			return null;
		}
	}

	/// <summary>The server's host key against the known hosts. Straight to the server a new key is
	/// added and told in the terminal; through jump hosts it is asked about like the hops' keys. A
	/// changed or revoked key is refused.</summary>
	private void CheckHostKey(TerminalTarget target, string host, int port, HostKeyEventArgs e)
	{
		if (target.Hops.Count > 0 && target.Jumps is { } prompts)
		{
			// Kept across attempts, so a key accepted once is not asked about again.
			_hostCheck ??= new HostKeyCheck(_knownHosts, prompts, target.Name.Length > 0 ? target.Name : host, host, port);
			_hostCheck.Check(e);
			_hostKeyIssue = _hostCheck.Issue;
			_keyRefused = _hostCheck.Cancelled;
			return;
		}
		switch (_knownHosts.Check(host, port, e.HostKey, out var line))
		{
			case HostKeyVerdict.Known:
				e.CanTrust = true;
				break;
			case HostKeyVerdict.New:
				e.CanTrust = true;
				var shown = string.Format(CultureInfo.CurrentCulture, Strings.Certificate_Fingerprint, KnownHosts.DisplayType(KnownHosts.KeyType(e.HostKey)) + " " + e.FingerPrintSHA256);
				try
				{
					_knownHosts.Add(host, port, e.HostKey);
					_prompter?.Notice(Strings.Terminal_HostKeyAdded + "\n" + shown);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					_prompter?.Notice(Strings.Terminal_HostKeyNotSaved + "\n" + shown);
				}
				break;
			case var verdict:
				e.CanTrust = false;
				_hostKeyIssue = new HostKeyIssue(verdict == HostKeyVerdict.Revoked, KnownHosts.KeyType(e.HostKey), e.FingerPrintSHA256, _knownHosts.Path, line);
				break;
		}
	}

	/// <summary>Opens the jump chain and a tunnel to the server. False when it failed or was
	/// stopped; on failure End has been called.</summary>
	private bool ThroughJumpHosts(TerminalTarget target, string host, int port)
	{
		// End says nothing once the session is stopping, so a failure after a Disconnect is not told.
		var chain = TerminalTransports.OpenJumps(target, host, _knownHosts, _stop.Token, message => End(SessionEnd.Failed, message));
		if (chain is null) return false;
		// Disconnect may have run while the chain was opening; it saw no chain to close.
		if (_stopping) { chain.Dispose(); return false; }
		_chain = chain;
		_way = chain.Tunnel(host, port, gated: true);
		return true;
	}

	private void ReadLoop(ShellStream shell)
	{
		var buffer = new byte[16 * 1024];
		try
		{
			for (; ; )
			{
				var count = shell.Read(buffer, 0, buffer.Length);
				if (count <= 0)
				{
					// The shell closed: the way under it died, or the server is done.
					var failed = _way?.LastError;
					if (failed is not null) End(SessionEnd.Failed, string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach, _host, _port, failed.Message));
					else End(SessionEnd.Lost, Strings.Terminal_ClosedByServer);
					return;
				}
				Output?.Invoke(buffer[..count]);
			}
		}
		catch (Exception ex) when (ex is IOException or SocketException or SshException or ObjectDisposedException)
		{
			End(SessionEnd.Lost, ex.Message);
		}
	}

	private async Task WriteLoop()
	{
		try
		{
			await foreach (var data in _writes.Reader.ReadAllAsync().ConfigureAwait(false))
			{
				if (_shell is not { } shell) continue;
				shell.Write(data, 0, data.Length);
				shell.Flush();
			}
		}
		catch (Exception ex) when (ex is IOException or SocketException or SshException or ObjectDisposedException or InvalidOperationException) { End(SessionEnd.Lost, ex.Message); }
	}

	public void Send(byte[] data) => _writes.Writer.TryWrite(data);

	public void Resize(int columns, int rows, int width, int height)
	{
		try { _shell?.ChangeWindowSize((uint)Math.Max(1, columns), (uint)Math.Max(1, rows), (uint)Math.Max(0, width), (uint)Math.Max(0, height)); }
		catch (Exception ex) when (ex is SshException or SocketException or ObjectDisposedException or InvalidOperationException) { /* the end is reported by the read loop */ }
	}

	private void End(SessionEnd end, string message)
	{
		// A stopped session tells no one of its end.
		if (_stopping || Interlocked.Exchange(ref _ended, 1) == 1) return;
		Close();
		Ended?.Invoke(end, message);
	}

	public void Disconnect()
	{
		_stopping = true;
		_stop.Cancel();
		Close();
	}

	/// <summary>Closes the shell, the forwards, the client and then the jump hosts under it; the
	/// fields are cleared first, so End and Disconnect together close each at most once.</summary>
	private void Close()
	{
		_writes.Writer.TryComplete();
		var shell = Interlocked.Exchange(ref _shell, null);
		var client = Interlocked.Exchange(ref _client, null);
		var forwards = Interlocked.Exchange(ref _forwards, []);
		var way = Interlocked.Exchange(ref _way, null);
		var chain = Interlocked.Exchange(ref _chain, null);
		try { shell?.Dispose(); } catch { /* already closing */ }
		foreach (var forward in forwards)
			try { forward.Stop(); forward.Dispose(); } catch { /* already closing */ }
		if (client is not null) Release(client);
		try { way?.Dispose(); } catch { }
		try { chain?.Dispose(); } catch { }
	}

	/// <summary>Disconnects and disposes a client, ignoring what a client that is already gone throws.</summary>
	private static void Release(BaseClient client)
	{
		try { if (client.IsConnected) client.Disconnect(); }
		catch (Exception ex) when (ex is SshException or SocketException or ObjectDisposedException or InvalidOperationException) { }
		client.Dispose();
	}

	public void Dispose() => Disconnect();
}
