/*
 * Downloads an installer into memory, checks that its length matches the update description and
 * that its signature verifies, then writes it into a folder and returns the file path. A linked
 * cancellation source also serves as a stall timer that restarts after each chunk arrives. Nothing
 * is written to disk until every check passes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteConnections.Direct;

public sealed class UpdateDownloader
{
    private readonly HttpClient                     httpClient;
    private readonly byte[]?                        publicKey;

    public UpdateDownloader(HttpClient http, byte[]? publicKey = null)
    {
        httpClient                                  = http;
        this.publicKey                              = publicKey;
    }

    /// How long the installer may stay silent before the download gives up and says so.
    public static readonly TimeSpan Stall           = TimeSpan.FromSeconds(60);

    public async Task<string> DownloadAsync
    (
        UpdateInstaller installer,
        string folder,
        IProgress<double>? progress                 = null,
        CancellationToken cancel                    = default
    )
    {
        // Either the caller's token or the stall timer cancels the request and every read.
        using var stalled                           = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stalled.CancelAfter(Stall);
        using var response                          = await httpClient.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token)
            .ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"{installer.File} answered {(int) response.StatusCode}.");
        // A missing Content-Length skips this check, so the read loop below enforces the length
        // instead.
        if (response.Content.Headers.ContentLength is {} length && length != installer.Length)
            throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");

        // The buffer is sized from the description, so reads can never exceed the expected length.
        var bytes                                   = new byte[installer.Length];
        await using (var stream                     = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false))
        {
            var received                            = 0;
            while (received < bytes.Length)
            {
                var read                            = await stream.ReadAsync(bytes.AsMemory(received), stalled.Token)
                    .ConfigureAwait(false);
                if (read == 0) break;
                received                            += read;
                // Restarting the timer makes Stall limit silence between chunks, not total
                // download time.
                stalled.CancelAfter(Stall);
                progress?.Report((double) received / bytes.Length);
            }
            // Catches both short and long bodies: with Length 1000, closing after 900 leaves
            // received at 900, while a 1001st byte makes the extra one-byte read return nonzero.
            if (received != bytes.Length || await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false) != 0)
                throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
        }
        // The signature is checked over the complete buffer, using the optional key given to the
        // constructor.
        if (!UpdateSignature.Verify(bytes, installer, publicKey))
            throw new InvalidDataException("The installer is not signed with BelsaRel's update key.");
        Directory.CreateDirectory(folder);
        // Keeps the URL's file name only when it ends in .exe; otherwise a fixed name is used.
        var path                                    = Path.Combine
        (
            folder,
            Path.GetFileName(installer.File.AbsolutePath) is {Length: > 0} name
                && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name
                : "BelsaRel-Connect-Setup.exe"
        );
        // Only the caller's token applies here; the stall timer no longer limits the write.
        await File.WriteAllBytesAsync(path, bytes, cancel).ConfigureAwait(false);
        return path;
    }
}
