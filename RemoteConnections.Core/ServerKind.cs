/*
 * Seventeen kinds a server can be marked as, from domain controller to transfer.
 */
namespace RemoteConnections.Core;

public enum ServerKind
{
    DomainController, File, Storage, Backup, Database, Print, Build, Management, Session, Desktop,
    Server, Terminal, Network, Hypervisor, Laptop, MacMini, Transfer
}
