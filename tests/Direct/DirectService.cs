namespace RemoteConnections.Tests.Direct;

/// The stand-in for belsarel.com's service (stubs/direct-service), started by .ci/peers/direct.sh.
static class DirectService
{
    public static readonly HttpClient Http = new();
    public static readonly Version Windows = new(10, 0, 22631);

    public static Uri At(string path) => new(new Uri("http://127.0.0.1:8089/"), path);
}
