namespace RemoteConnections.Sessions.Terminal;

/// <summary>The connection behind a terminal: bytes out, bytes in, and the window size.</summary>
internal interface ITerminalTransport : IDisposable
{
	event Action<byte[]> Output;
	event Action Connected;
	event Action<SessionEnd, string> Ended;

	/// <summary>
	/// The prompter is used during connection for questions and passwords.
	/// </summary>
	Task ConnectAsync(TerminalTarget target, int columns, int rows, int width, int height, ITerminalPrompter prompter);

	void Send(byte[] data);

	void Resize(int columns, int rows, int width, int height);

	void Disconnect();
}
