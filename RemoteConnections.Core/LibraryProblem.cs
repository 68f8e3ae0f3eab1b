/*
 * Carries one problem's kind, with name, folder and message defaulting to empty strings.
 */
namespace RemoteConnections.Core;

public sealed record LibraryProblem(
    ProblemKind Kind,
    string Name = "",
    string Folder = "",
    string Message = "");
