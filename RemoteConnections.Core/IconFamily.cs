/*
 * Four icon families: remote desktop, terminal, screen sharing and file transfer.
 */
namespace RemoteConnections.Core;

public enum IconFamily { RemoteDesktop, Terminal, ScreenSharing, FileTransfer }
