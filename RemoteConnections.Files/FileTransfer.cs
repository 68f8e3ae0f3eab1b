namespace RemoteConnections.Files;

/// <summary>
/// Tracks the progress and outcome of a single file transfer.
/// </summary>
public sealed class FileTransfer
{
	/// <summary>
	/// Copied starts at zero and Error and LocalPath at null; only code in this assembly can update
	/// them as the transfer runs.
	/// </summary>
	internal FileTransfer(string name, bool isUpload, long size)
	{
		Name = name;
		IsUpload = isUpload;
		Size = size;
	}

	public enum States
	{
		/// <summary>
		/// Listed first so a new transfer starts as Running without the constructor setting State;
		/// moving it would change the starting state.
		/// </summary>
		Running,
		Done,
		Failed,
	}

	/// <summary>
	/// The source file name.
	/// </summary>
	public string Name { get; }

	/// <summary>
	/// Whether this transfer is an upload.
	/// </summary>
	public bool IsUpload { get; }

	/// <summary>
	/// The source file size in bytes.
	/// </summary>
	public long Size { get; }

	/// <summary>
	/// The number of bytes copied so far.
	/// </summary>
	public long Copied { get; internal set; }

	/// <summary>
	/// The current progress state.
	/// </summary>
	public States State { get; internal set; }

	/// <summary>
	/// The failure, when the transfer did not succeed.
	/// </summary>
	public FileEngineException? Error { get; internal set; }

	/// <summary>
	/// The local path of the transfer.
	/// </summary>
	public string? LocalPath { get; internal set; }
}
