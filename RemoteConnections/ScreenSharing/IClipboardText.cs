namespace RemoteConnections.ScreenSharing;

/// <summary>The text on the clipboard, with a number that changes whenever the clipboard does.</summary>
internal interface IClipboardText
{
	/// <summary>
	/// Compare with a saved value to see if the clipboard changed since last read.
	/// </summary>
	uint Sequence { get; }

	string GetText();

	void SetText(string text);
}
