namespace RemoteConnections.Settings;

/// <summary>
/// The look the settings pages are built in. The parts take their colours and styles from the
/// panel's resources (SettingsPalette), which the panel swaps with the theme, so a page build
/// holds nothing of its own for the scope to restore.
/// </summary>
internal static class SettingsLook
{
    /// <summary>Marks a page build; dispose to end it.</summary>
    public static IDisposable Use() => Scope.Instance;

    private sealed class Scope : IDisposable
    {
        public static readonly Scope Instance = new();

        public void Dispose() { }
    }
}
