namespace RemoteConnections.Settings
{
    /// <summary>
    /// Navigation regions for the Settings page.
    /// </summary>
    public enum SettingsSection
    {
        /// <summary>
        /// Values run from zero in this order; reordering changes them.
        /// </summary>
        General,
        Connections,
        Sessions,
        Users,
        About,
    }
}
