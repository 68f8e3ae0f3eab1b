/*
 * Names the seven protocols a connection can be of, from Rdp to Ftp.
 */
namespace RemoteConnections.Core;

public enum ConnectionType { Rdp, Ssh, Telnet, Vnc, Sftp, Scp, Ftp }
