/*
 * Names the four source formats an import entry can come from.
 */
namespace RemoteConnections.Core.Import;

public enum ImportFormat { RemoteDesktopManager, MRemoteNG, RdpFile, SshConfig }
