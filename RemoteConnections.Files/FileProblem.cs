/*
 * Three plain enums with no explicit values, so each member takes its zero-based position: Failed,
 * Unreachable and File each equal zero.
 */
namespace RemoteConnections.Files
{
    public enum FileProblem
    {
        Failed,
        NeedsPassword,
        HostKeyChanged,
        FilesOnly,
        NoServer,
        ConnectionLost,
        BadName,
        Jump,
        JumpBadServer,
        Cancelled
    }

    public enum JumpFailure
    {
        Unreachable,
        HostKeyChanged,
        Refused,
        Cancelled,
        Failed
    }

    public enum RemoteKind { File, Folder, Link }
}
