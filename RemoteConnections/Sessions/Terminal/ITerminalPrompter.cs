using System.Windows;
using System.Windows.Controls;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;

namespace RemoteConnections.Sessions.Terminal;

/// <summary>Asks the person for something a terminal connection needs to go on.</summary>
internal interface ITerminalPrompter
{
	/// <summary>Asks <paramref name="prompt"/> and returns the answer; <paramref name="echo"/> shows it as typed.</summary>
	Task<string> AskAsync(string prompt, bool echo);

	/// <summary>Tells the person something without asking anything.</summary>
	void Notice(string text);

	/// <summary>Asks for the password, optionally to be kept.</summary>
	Task<SignIn>? AskPasswordAsync(string prompt, bool canRemember);
}
