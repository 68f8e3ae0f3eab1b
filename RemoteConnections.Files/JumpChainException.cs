using System.Collections.Concurrent;
using RemoteConnections.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RemoteConnections.Files;

/// <summary>A question about a jump hop's host key: the hop, where it is, and the key it showed.</summary>
public sealed record JumpKeyQuestion(string Name,string Host,int Port,string KeyType,string Fingerprint);
/// <summary>An answer to the passphrase question.</summary>
public sealed record JumpPassword(string Password,bool Remember);

/// <summary>Which hop failed, and how.</summary>
public sealed class JumpChainException(JumpFailure failure,JumpHop hop,string detail="",Exception? error=null)
    : Exception($"{Words(failure)} ({detail})",error)
{
    /// <summary>
    /// Failure picks the wording of Message; Detail keeps the library's own text apart from that
    /// wording.
    /// </summary>
    public JumpFailure Failure{get;}=failure;
    public JumpHop Hop{get;}=hop;
    /// <summary>What the library said.</summary>
    public string Detail{get;}=detail;
    /// <summary>What was wrong with the host key, when that is what failed.</summary>
    public HostKeyIssue? HostKey{get;init;}
    /// <summary>
    /// Any failure kind not named here, including kinds added later, falls to the generic refusal
    /// wording.
    /// </summary>
    static string Words(JumpFailure failure)=>failure switch
    {
        JumpFailure.HostKeyChanged=>"its host key was not the one recorded for it",
        JumpFailure.Refused=>"it did not accept the key, and the passphrase did not open the key that was set",
        _=>"it would not take the connection",
    };
}
