namespace RemoteConnections.Core.Import;

/// <summary>A source the import could not read, with a reason it can say.</summary>
public sealed record ImportProblem(string Path, ImportProblemKind Kind);
