namespace RemoteConnections.Files;

using System;
using System.IO;

/// <summary>
/// One remote item: its name in its folder, what it is, size, modified time, and the
/// modified time as the server wrote it.
/// </summary>
public sealed record RemoteItem(
    string Name,
    RemoteKind Kind,
    long Size,
    DateTime? Modified = null,
    string ModifiedText = "")
{
    /// <summary>True for folders.</summary>
    public bool IsFolder => Kind == RemoteKind.Folder;

    /// <summary>True for symbolic links.</summary>
    public bool IsLink => Kind == RemoteKind.Link;
}

/// <summary>
/// What went wrong with the host's key: whether it is revoked, the key's type and fingerprint,
/// and the file and line of the list that holds it.
/// </summary>
public sealed record HostKeyIssue(bool Revoked, string KeyType, string Fingerprint, string File, int Line);

/// <summary>
/// What went wrong on the wire: something for the view to say, and a detail carrying whatever
/// the other side replied.
/// </summary>
public sealed class FileEngineException(FileProblem problem, string? detail = null, Exception? inner = null)
    : Exception(detail is { Length: > 0 } ? detail : problem.ToString(), inner)
{
    /// <summary>What to say.</summary>
    public FileProblem Problem { get; } = problem;

    /// <summary>Anything the other side replied, for whoever asks.</summary>
    public string? Detail { get; } = detail;

    /// <summary>For key problems: what the host's key is.</summary>
    public HostKeyIssue? HostKey { get; init; }
}
