namespace RemoteConnections.Foundation;

/// <summary>
/// Stops a dialog from waiting for a person where nobody can answer it, such as a test run or a
/// session without a desktop.
/// </summary>
internal static class Headless
{
    /// <summary>Throws, naming the question, when no one can answer a dialog here.</summary>
    public static void Check(string question)
    {
        if (!Environment.UserInteractive)
            throw new InvalidOperationException($"A dialog would wait for an answer that no one can give: {question}");
    }
}
