/*
 * Declares two enums: a location's problem, and three row kinds.
 */
namespace RemoteConnections.Main;

public enum LocationProblem
{
	Missing = 0,
	Overlaps = 1,
}

public enum RowKind
{
	Location = 0,
	Folder = 1,
	Connection = 2,
}
