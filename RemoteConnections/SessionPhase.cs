/*
 * Six session phases, and two states matching the first two phases.
 */
namespace RemoteConnections;

public enum SessionPhase
{
	Connecting = 0,
	Connected = 1,
	Refused = 2,
	Lost = 3,
	Failed = 4,
	Closed = 5,
}

public enum SessionState
{
	Connecting = 0,
	Connected = 1,
}
