/*
 * Local, remote and dynamic: the three types a port forward can have.
 */
namespace RemoteConnections.Core;

public enum PortForwardType { Local, Remote, Dynamic }
