namespace RemoteConnections.Core.Import;

/// <summary>Result of an import run: what got written, what was skipped, which files were consumed, and anything that went wrong.</summary>
public sealed record ImportOutcome(
    int Imported,
    int PasswordsSaved,
    int PasswordsNotSaved,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Errors);
