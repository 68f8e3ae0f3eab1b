namespace RemoteConnections.Platform;

/// <summary>Where saved passwords live, keyed by target name.</summary>
internal interface ICredentialBackend
{
	/// <summary>
	/// Targets are looked up by name; Targets lists those starting with a prefix.
	/// </summary>
	string Read(string target);

	void Write(string target, string user, string password);

	bool Delete(string target);

	IReadOnlyList<string> Targets(string prefix);
}
