/*
 * Connects over SFTP through chains of SSH jump hosts on the test peers. A Prompts object answers
 * and records each question a hop asks.
 */
using RemoteConnections.Core;
using RemoteConnections.Files;

namespace RemoteConnections.Tests.Files;

public class JumpChainTests
{
    // Answers every question with the password it was given, and keeps what was asked.
    sealed class Prompts(string password) : IJumpPrompts
    {
        public List<string> Asked { get; } = [];
        /// <summary>
        /// Every new host key is accepted, so the connection never stops at the key question.
        /// </summary>
        public bool TrustNewKey(JumpKeyQuestion question) { Asked.Add("key " + question.Port); return true; }
        /// <summary>
        /// No password is saved, so each hop has to ask.
        /// </summary>
        public string? SavedPassword(string key) => null;
        public JumpPassword? AskPassword(JumpHop hop, string? serverPrompt, bool canRemember)
        {
            Asked.Add("password " + hop.Port);
            return new(password, false);
        }
        public void SavePassword(string key, string password) => Asked.Add("saved");
    }

    /// <summary>
    /// Hops are built in the order given, all on loopback with the peers' user, so the first port
    /// is the first hop.
    /// </summary>
    static FileServer Through(params int[] ports) => Peers.Server(ConnectionType.Sftp) with
    {
        Hops = [.. ports.Select(port => new JumpHop("hop" + port, "", "127.0.0.1", port, Peers.User, "", false))],
    };

    [Fact]
    public async Task SftpGoesThroughTwoHopsThatAskTheirQuestions()
    {
        var prompts = new Prompts(Peers.Password);
        using var engine = Peers.Engine(Through(2223, 2222), prompts);
        Assert.Equal(Peers.Home, await engine.ConnectAsync(Peers.Password));
        Assert.Contains(await engine.ListAsync(Peers.Home), i => i.Name == ".ssh");
        // Distinct removes repeated questions and leaves the order: key, then password for 2223,
        // then the same for 2222.
        Assert.Equal(["key 2223", "password 2223", "key 2222", "password 2222"], prompts.Asked.Distinct());
    }

    [Fact]
    public async Task AHopThatRefusesThePasswordFailsAsRefused()
    {
        using var engine = Peers.Engine(Through(2223), new Prompts("wrong"));
        var error = await Assert.ThrowsAsync<FileEngineException>(() => engine.ConnectAsync(Peers.Password));
        Assert.Equal(FileProblem.Jump, error.Problem);
        var hop = Assert.IsType<JumpChainException>(error.InnerException);
        // The refusal is wrapped as a Jump problem, and the inner exception carries the hop's own
        // failure and port.
        Assert.Equal((JumpFailure.Refused, 2223), (hop.Failure, hop.Hop.Port));
    }
}
