/*
 * Runs a terminal session over Telnet. ConnectAsync works out host, port and a saved password, may
 * route through a jump-host tunnel, dials the socket, then runs the read loop on the calling task
 * while a separate task drains the write channel. All outgoing bytes (user input, protocol
 * replies, window-size messages and login answers) are queued on one channel, so only WriteLoop
 * writes to the stream. Incoming bytes go through the protocol decoder, which separates screen
 * text from negotiation replies. End and Disconnect both complete the channel and close the socket
 * and jumps; End reports at most once, and not at all after Disconnect.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;
using RemoteConnections.Files;
using RemoteConnections.Platform;
using RemoteConnections.Resources;

namespace RemoteConnections.Sessions.Terminal;

/// <summary>The Telnet pipe. The credentials a Telnet server asks for are taken from the Saved
/// Password field; they are not protected in transit.</summary>
internal sealed class TelnetTransport : ITerminalTransport
{
	private readonly TelnetProtocol _protocol = new();
	/// <summary>
	/// Holds an empty user and no secret until ConnectAsync replaces it.
	/// </summary>
	private TelnetLogin _login = new("", null);
	/// <summary>
	/// SingleReader holds because only WriteLoop reads; the read loop, Send and Resize may write
	/// from other threads.
	/// </summary>
	private readonly Channel<byte[]> _writes = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
	/// <summary>
	/// Volatile because Resize can change these while ReadLoop passes them to Consume.
	/// </summary>
	private volatile int _columns = 80, _rows = 24;
	private readonly CancellationTokenSource _stop = new();
	private TcpClient? _tcp;
	private volatile bool _stopping;
	/// <summary>
	/// Exchanged from 0 to 1 by the first End so that Ended fires at most once.
	/// </summary>
	private int _ended;
	private NetworkStream? _stream;
	private JumpChain? _chain;
	private JumpTunnel? _way;
	private string _host = "";
	private int _port;

	/// <summary>The path through the jump hosts; null without any.</summary>
	internal JumpTunnel? Way => _way;
	/// <summary>Opens the socket connection.</summary>
	internal static Func<TcpClient, string, int, CancellationToken, ValueTask> TcpConnect { get; set; } =
		(tcp, host, port, cancel) => tcp.ConnectAsync(host, port, cancel);

	public event Action<byte[]>? Output;
	public event Action? Connected;
	public event Action<SessionEnd, string?>? Ended;

	public async Task ConnectAsync(TerminalTarget target, int columns, int rows, int width, int height, ITerminalPrompter prompter)
	{
		_columns = columns;
		_rows = rows;
		var server = target.Host.Trim();
		// Ports outside 1 to 65535, such as 0 or 70000, fall back to 23.
		var port = target.Port is > 0 and < 65536 ? target.Port : 23;
		_host = server;
		_port = port;
		var user = target.User.Trim();
		// The password is looked up only when saved passwords are enabled and a host is given,
		// keyed by user and server.
		var secret = target.UseSavedPassword && server.Length > 0 ? CredentialStore.Password(SshFile.PasswordKey(user, server)) : null;
		_login = new TelnetLogin(user, secret);
		var dialed = server;
		var towards = port;
		// With hops, the socket dials the tunnel's host and port instead of the server; a null way
		// means the failure was already reported or the session was stopped.
		if (target.Hops.Count > 0)
		{
			var way = await ThroughJumpHosts(target, server, port).ConfigureAwait(false);
			if (way is null) return;
			dialed = way.Host;
			towards = way.Port;
			way.Expect();
		}
		var tcp = new TcpClient { NoDelay = true };
		_tcp = tcp;
		// ConnectWait limits how long the dial may take.
		using var timeout = new CancellationTokenSource(TerminalTransports.ConnectWait);
		try
		{
			await TcpConnect(tcp, dialed, towards, timeout.Token).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			tcp.Dispose();
			if (_stopping) return;
			// A timeout gives the no-answer message; other errors name the target server and port,
			// not the tunnel, with the exception text.
			End(SessionEnd.Failed, ex is OperationCanceledException || timeout.IsCancellationRequested ? Strings.Telnet_NoAnswer : string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach, server, port, ex.Message));
			return;
		}
		// A Disconnect during the dial discards the socket without raising Connected.
		if (_stopping) { tcp.Dispose(); return; }
		_stream = tcp.GetStream();
		Connected?.Invoke();
		_ = Task.Run(WriteLoop);
		await ReadLoop(_stream).ConfigureAwait(false);
	}

	/// <summary>Opens the jump chain and a tunnel to the server. Null when it failed or was
	/// stopped; on failure End has been called.</summary>
	private async Task<JumpTunnel?> ThroughJumpHosts(TerminalTarget target, string host, int port)
	{
		// End says nothing once the session is stopping, so a failure after a Disconnect is not told.
		var chain = await Task.Run(() => TerminalTransports.OpenJumps(target, host, KnownHosts.ForUser(), _stop.Token, message => End(SessionEnd.Failed, message))).ConfigureAwait(false);
		if (chain is null) return null;
		if (_stopping) { chain.Dispose(); return null; }
		_chain = chain;
		_way = chain.Tunnel(host, port, gated: true);
		return _way;
	}

	private async Task ReadLoop(NetworkStream stream)
	{
		var buffer = new byte[16 * 1024];
		try
		{
			for (; ; )
			{
				var count = await stream.ReadAsync(buffer).ConfigureAwait(false);
				if (count <= 0)
				{
					// It stops because the way under it died — not because the server is done.
					var failed = _way?.LastError;
					// A tunnel error turns the zero-byte read into a failure naming the target.
					if (failed is not null) End(SessionEnd.Failed, string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach, _host, _port, failed.Message));
					else End(SessionEnd.Lost, Strings.Terminal_ClosedByServer);
					return;
				}
				var (text, replies) = _protocol.Consume(buffer.AsSpan(0, count), _columns, _rows);
				// Negotiation replies are queued before the text is shown.
				if (replies.Length != 0) _writes.Writer.TryWrite(replies);
				if (text.Length != 0) Output?.Invoke(text);
				if (text.Length == 0) continue;
				var answer = _login.Answer(text);
				// The login answer is sent as UTF-8 followed by a carriage return and escaped like
				// user input.
				if (answer is not null) _writes.Writer.TryWrite(TelnetProtocol.Escape([.. Encoding.UTF8.GetBytes(answer), (byte)'\r']));
			}
		}
		catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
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
				var stream = _stream;
				if (stream is not null) await stream.WriteAsync(data).ConfigureAwait(false);
			}
		}
		catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { End(SessionEnd.Lost, ex.Message); }
	}

	public void Send(byte[] data)
	{
		// User input tells the login answerer to stop.
		_login.Stop();
		_writes.Writer.TryWrite(TelnetProtocol.Escape(data));
	}

	/// <summary>The login answerer of this session.</summary>
	internal TelnetLogin Login => _login;

	public void Resize(int columns, int rows, int width, int height)
	{
		_columns = columns;
		_rows = rows;
		// The size is sent only when the protocol reports SendsWindowSize; otherwise it is just
		// kept for the next Consume.
		if (_protocol.SendsWindowSize) _writes.Writer.TryWrite(TelnetProtocol.WindowSizeMessage(columns, rows));
	}

	private void End(SessionEnd end, string? message)
	{
		// A stopped session tells no one of its end.
		if (_stopping || Interlocked.Exchange(ref _ended, 1) == 1) return;
		_writes.Writer.TryComplete();
		try { _tcp?.Dispose(); } catch { /* already closing */ }
		CloseJumps();
		Ended?.Invoke(end, message);
	}

	public void Disconnect()
	{
		_stopping = true;
		_writes.Writer.TryComplete();
		try { _tcp?.Dispose(); } catch { /* already closing */ }
		// Cancelling aborts any jump chain still being opened.
		_stop.Cancel();
		CloseJumps();
	}

	private void CloseJumps()
	{
		// Clearing the fields first means a second call finds nothing left to dispose.
		var way = _way;
		var chain = _chain;
		_way = null;
		_chain = null;
		try { way?.Dispose(); } catch { }
		try { chain?.Dispose(); } catch { }
	}

	public void Dispose() => Disconnect();
}
