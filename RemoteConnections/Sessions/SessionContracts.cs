using System.Windows;
using System.Windows.Threading;

namespace RemoteConnections.Sessions;

/// <summary>A remote desktop client hosted in the app.</summary>
public interface IRdpClient : IDisposable
{
	FrameworkElement View { get; }

	event Action LoggedIn;
	event Action<RdpDisconnect> Disconnected;
	event Action FullScreenLeft;

	void Connect(RdpOptions options);

	void Disconnect();

	void Resize(int width, int height, int desktopScale, int deviceScale);

	/// <summary>
	/// The returned object depends on the name asked for; callers cast it themselves.
	/// </summary>
	object Read(string what);
}

/// <summary>The tab a session runs in: what it connects to, and where it reports back.</summary>
public interface ISessionTab
{
	RemoteConnections.Core.Connection Connection { get; }

	RemoteConnections.Core.ConnectionSettings Settings { get; }

	Dispatcher Dispatcher { get; }

	Window Owner { get; }

	void Connected();

	void Ended(SessionEnd end, string message);

	void Reconnect();
}

/// <summary>What a session shows in its tab.</summary>
public interface ISessionView : IDisposable
{
	FrameworkElement View { get; }

	void Connect(bool askPassword);

	void Disconnect();

	void Focus();
}

/// <summary>
/// The order here differs from SessionEnd; convert by name, not by casting.
/// </summary>
public enum RdpEnd
{
	Closed = 0,
	SignedOut = 1,
	Refused = 2,
	Lost = 3,
	Failed = 4,
}

/// <summary>
/// Casting between this, RdpEnd and SessionPhase would mislabel ends because equal numbers mean
/// different things.
/// </summary>
public enum SessionEnd
{
	SignedOut = 0,
	Lost = 1,
	Refused = 2,
	Failed = 3,
	Closed = 4,
}
