namespace RemoteConnections.Files;

using System;
using System.Threading;
using System.Threading.Tasks;
using RemoteConnections.Core;
using RemoteConnections.Core.Terminal;

/// <summary>
/// Connecting the way a server asks for: its hops, the known hosts and who answers their prompts.
/// <see cref="OpenAsync"/> opens the chain of hops on a worker thread, and after it
/// <see cref="Chain"/> is the way open; <see cref="Close"/> brings the chain down.
/// </summary>
public sealed class JumpWay
{
    /// <summary>The server going there — its hops are the way itself.</summary>
    private FileServer server;

    /// <summary>This machine's known hosts, as they are.</summary>
    private KnownHosts knownHosts;

    /// <summary>The folder of the client's own files.</summary>
    private string home;

    /// <summary>Who answers the prompts; null when none were given.</summary>
    private IJumpPrompts? prompts;

    public JumpWay(FileServer server, KnownHosts knownHosts, string home, IJumpPrompts? prompts)
    {
        this.server = server;
        this.knownHosts = knownHosts;
        this.home = home;
        this.prompts = prompts;
    }

    /// <summary>True when the server has hops to go through.</summary>
    public bool IsNeeded => server.Hops.Count > 0;

    /// <summary>The hosts the way checks keys against.</summary>
    public KnownHosts KnownHosts => knownHosts;

    /// <summary>Who answers, with nobody behind it when none was given.</summary>
    public IJumpPrompts Prompts => prompts ?? NoPrompts.Instance;

    /// <summary>Prompts that answer nothing: no trust, no password.</summary>
    private sealed class NoPrompts : IJumpPrompts
    {
        public static readonly NoPrompts Instance = new();
        public bool TrustNewKey(JumpKeyQuestion question) => false;
        public string? SavedPassword(string key) => null;
        public JumpPassword? AskPassword(JumpHop hop, string? serverPrompt, bool canRemember) => null;
        public void SavePassword(string key, string password)
        {
        }
    }

    /// <summary>The chain open — null before one opens, and again after a close.</summary>
    private JumpChain? _chain;

    /// <summary>The way open, or null before one or without one.</summary>
    public JumpChain? Chain => _chain;

    /// <summary>
    /// Opens the way; an unsafe server address, a cancel and a failed hop each end in a
    /// <see cref="FileEngineException"/>.
    /// </summary>
    public async Task<JumpChain> OpenAsync(CancellationToken cancel)
    {
        // Any chain from an earlier open is closed first, so reopening never leaves two chains
        // alive.
        Close();
        // The server address is checked before any hop is dialled, so an unsafe one never opens a
        // connection.
        if (!JumpHosts.IsSafeHost(server.Host))
        {
            throw new FileEngineException(FileProblem.JumpBadServer, "");
        }

        try
        {
            // JumpChain.Open runs on a worker thread and may wait on prompts;
            // ConfigureAwait(false) means what follows can run off the caller's context.
            var chain = await Task
                .Run(() => JumpChain.Open(server.Hops, knownHosts, home, Prompts, cancel), cancel)
                .ConfigureAwait(false);
            // The field is set only on success; after a failure Chain stays null from the Close
            // above.
            _chain = chain;
            return chain;
        }
        catch (Exception error) when (error is OperationCanceledException or JumpChainException { Failure: JumpFailure.Cancelled })
        {
            // A cancel becomes its own problem kind, apart from a failed hop, so the view can tell
            // the two apart.
            throw new FileEngineException(FileProblem.Cancelled, "", error);
        }
        catch (JumpChainException error)
        {
            throw new FileEngineException(FileProblem.Jump, error.Message, error);
        }
    }

    /// <summary>Brings the way down, if there is one.</summary>
    public void Close()
    {
        var chain = _chain;
        _chain = null;
        chain?.Dispose();
    }
}
