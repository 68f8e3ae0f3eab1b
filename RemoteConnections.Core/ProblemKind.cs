namespace RemoteConnections.Core;

/// <summary>Why an operation on a connection or folder could not be done.</summary>
public enum ProblemKind
{
    /// <summary>A connection already has this id.</summary>
    AlreadyExists,
    /// <summary>A folder already has this id.</summary>
    FolderExists,
    /// <summary>A folder is given up to somewhere not empty.</summary>
    FolderNotEmpty,
    /// <summary>Whatever failed, with what was tried.</summary>
    Failed,
    /// <summary>A file could not be read.</summary>
    Unreadable,
    /// <summary>The given name would not name a file on this machine.</summary>
    InvalidName,
    /// <summary>The connection is open.</summary>
    InUse,
    /// <summary>Something inside has an open connection.</summary>
    FolderInUse,
    /// <summary>The dropped folder holds connections.</summary>
    FolderHasFiles,
}
