/*
 * Three kinds of jump problem: not found, a circle, no server.
 */
namespace RemoteConnections.Core;

public enum JumpProblem { NotFound, Circle, NoServer }
