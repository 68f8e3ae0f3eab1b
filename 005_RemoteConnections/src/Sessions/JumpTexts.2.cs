using System.Globalization;
using RemoteConnections.Core;
using RemoteConnections.Files;
using RemoteConnections.Resources;

namespace RemoteConnections.Sessions;

/// <summary>
/// As mensagens do salto, fora do código de interface. Só constrói texto — nada de janelas.
/// </summary>
internal static class JumpTexts
{
    /// <summary>O motivo de um Servidor de salto sem trajeto válido.</summary>
    public static string Problem(RemoteConnections.Core.JumpRoute route) => route.Problem switch
    {
        RemoteConnections.Core.JumpProblem.Missing => string.Format(CultureInfo.CurrentCulture, Strings.Jump_NotFound, route.Name),
        RemoteConnections.Core.JumpProblem.NotAServer => string.Format(CultureInfo.CurrentCulture, Strings.Jump_NoServer, route.Name),
        RemoteConnections.Core.JumpProblem.Circular => Strings.Jump_Circle,
        _ => "",
    };

    /// <summary>A mensagem de uma falha do trajeto, com o nome do Servidor e a causa.</summary>
    public static string Failed(JumpChainException error)
    {
        RemoteConnections.Core.JumpHop hop = error.Hop;
        // HostKey with no key details falls through to the raw detail text.
        string cause = error.Failure switch
        {
            RemoteConnections.Files.JumpFailure.HostKey when error.HostKey is { Revoked: true } revoked =>
                string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyRevoked, hop.Host, revoked.File, revoked.Line),
            RemoteConnections.Files.JumpFailure.HostKey when error.HostKey is { } changed =>
                string.Format(CultureInfo.CurrentCulture, Strings.Terminal_HostKeyChanged, hop.Host,
                    changed.KeyType, changed.Fingerprint, changed.File, changed.Line),
            RemoteConnections.Files.JumpFailure.Unreachable => string.Format(CultureInfo.CurrentCulture, Strings.Terminal_CannotReach,
                    hop.Host, hop.Port, error.Detail.Length > 0 ? error.Detail : Strings.Terminal_TimedOut),
            RemoteConnections.Files.JumpFailure.Refused => error.Detail.Length > 0
                ? Strings.Session_Refused + " " + error.Detail : Strings.Session_Refused,
            RemoteConnections.Files.JumpFailure.Cancelled => Strings.Terminal_Cancelled,
            _ => error.Detail,
        };
        // Each cause is prefixed with the hop's shown name, then wrapped in the common failure
        // text.
        return Failed(hop.Shown + ": " + cause);
    }

    /// <summary>A mensagem de qualquer outra falha do trajeto, com o detalhe já formado.</summary>
    public static string Failed(string detail) => string.Format(CultureInfo.CurrentCulture, Strings.Jump_Failed, detail);
}
