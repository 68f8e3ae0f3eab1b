namespace RemoteConnections.Core.Import;

/// <summary>Why a file could not be imported.</summary>
public enum ImportProblemKind { Unreadable, NotRecognized, Empty, CannotDecrypt }
