namespace RemoteConnections.Core.Import;

/// <summary>Where an imported connection already exists: the app, or earlier in the very same file.</summary>
public enum ImportDuplicate { None, Existing, InFile }
