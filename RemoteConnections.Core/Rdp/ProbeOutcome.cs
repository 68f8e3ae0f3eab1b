/*
 * Outcome of a probe: a certificate, no TLS, or a failure.
 */
namespace RemoteConnections.Core.Rdp;

public enum ProbeOutcome { Certificate, NoTls, Failed }
