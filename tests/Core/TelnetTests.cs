/*
 * Checks telnet negotiation and login without a network: the protocol object is fed bytes and
 * returns text and replies, and the login and sign-in helpers are fed screen output.
 */
using System.Text;
using RemoteConnections.Core.Terminal;
using static RemoteConnections.Core.Terminal.TelnetProtocol;

namespace RemoteConnections.Tests.Core;

public class TelnetTests
{
    [Fact]
    public void ProtocolAnswersOptionsAndSendsTheWindowSize()
    {
        // The trailing Iac Iac is an escaped data byte 255, which is why the text ends with Iac.
        byte[] input = [Iac, Do, TerminalType, Iac, Do, WindowSize, Iac, Will, Echo, Iac, Do, 39,
            (byte)'h', (byte)'i', Iac, Iac, Iac, Sb, TerminalType, 1, Iac, Se];
        var telnet = new TelnetProtocol();
        var (text, replies) = (new List<byte>(), new List<byte>());
        // One byte at a time: commands split anywhere are still understood.
        foreach (byte b in input)
        {
            // 80 and 255 come back as the width and height in the window size report. 255 equals
            // Iac, so it is doubled in the reply.
            var (t, r) = telnet.Consume([b], 80, 255);
            text.AddRange(t); replies.AddRange(r);
        }
        Assert.Equal([(byte)'h', (byte)'i', Iac], text);
        // Each Do is answered with Will, the Will for Echo with Do, and option 39 with Wont.
        // Agreeing to the window size sends the size at once.
        Assert.Equal([Iac, Will, TerminalType, Iac, Will, WindowSize, Iac, Sb, WindowSize, 0, 80, 0, 255, 255, Iac, Se,
            Iac, Do, Echo, Iac, Wont, 39, Iac, Sb, TerminalType, 0, .."xterm"u8, Iac, Se], replies);
        Assert.True(telnet.SendsWindowSize);
        // Escape doubles Iac and puts a zero byte after a carriage return.
        Assert.Equal([Iac, Iac, (byte)'\r', 0], Escape([Iac, (byte)'\r']));
    }

    [Fact]
    public void LoginAnswersTheUserAndPasswordPromptsOnce()
    {
        var login = new TelnetLogin("alice", "secret");
        // The prompt arrives split across two reads, so nothing is answered until "gin: "
        // completes it.
        Assert.Null(login.Answer("Debian GNU/Linux 12\r\nhost lo"u8));
        Assert.Equal("alice", login.Answer("gin: "u8));
        Assert.Equal("secret", login.Answer("\r\nPassword: "u8));
        // After both answers, a second login prompt gets nothing, and a login made without a user
        // never answers.
        Assert.Null(login.Answer("\r\nLogin incorrect\r\nhost login: "u8));
        Assert.Null(new TelnetLogin().Answer(Encoding.UTF8.GetBytes("login: ")));
    }

    [Fact]
    public void SignInWaitsUntilThePromptsAreAnswered()
    {
        var signIn = new TelnetSignIn();
        signIn.Printed("\e[2J\e[HDebian login: ", 0, "Debian login:");
        Assert.True(signIn.Asking);
        // The typed name echoed back on the same line is not output.
        signIn.Printed("alice", 0, "Debian login: alice");
        signIn.Printed("\r\nPassword: ", 1, "Password:");
        Assert.True(signIn.Asking);
        signIn.Printed("\r\nLast login: Mon\r\nalice@host:~$ ", 3, "alice@host:~$");
        Assert.False(signIn.Asking);
    }
}
