using System.Net.Http;
using System.Text.Json.Nodes;

namespace RemoteConnections.Direct;

/// <summary>
/// The installer an update offers, as the update file describes it.
/// </summary>
/// <param name="File">Where the installer is downloaded from.</param>
/// <param name="Length">Its size in bytes.</param>
/// <param name="Sha256">The hex SHA-256 of its bytes.</param>
/// <param name="Signature">BelsaRel's signature over its bytes.</param>
public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature);

/// <summary>
/// A published version: its download page, release notes, installer if it can be installed in
/// place, and whether it is critical.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);

/// <summary>
/// What one check found. <see cref="Update"/> is set only with Available.
/// </summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update);

/// <summary>
/// The update file's rules: how its versions compare, and which links it may give.
/// </summary>
public static class UpdateManifest
{
    public static readonly Uri Address = new("https://belsarel.com/api/v1/update");
    public static readonly Uri DefaultDownload = new("https://belsarel.com/connect/download");
    public static readonly Uri DefaultNotes = new("https://belsarel.com/connect/whats-new");

    /// Always four parts, the missing ones zero: 6.4 is 6.4.0.0.
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// The version a text names, normalised, or null if it names none.
    public static Version? ParseVersion(string? text) =>
        Version.TryParse(text, out var version) ? Normalize(version) : null;

    /// Whether version comes after current; 6.4 and 6.4.0.0 are the same.
    public static bool IsNewer(Version version, Version current) => Normalize(version) > Normalize(current);

    /// A link from the update file, made absolute against fallback. A missing link, or one that is
    /// not a web address, gives fallback.
    public static Uri Link(string? link, Uri fallback) =>
        !String.IsNullOrWhiteSpace(link) && Uri.TryCreate(fallback, link, out var uri) && uri.Scheme is "https" or "http"
            ? uri
            : fallback;
}

/// Asks the update file whether a newer version is published.
///     Sent     product, platform, the app's and Windows' versions, three numbers each
///     Read     version, download, notes, file, length, sha256, signature, critical
public sealed class UpdateChecker
{
    private readonly HttpClient _http;
    private readonly Uri _address;

    public UpdateChecker(HttpClient http, Uri? address = null)
    {
        _http = http;
        _address = address ?? UpdateManifest.Address;
    }

    /// Available with the update, UpToDate, Offline when the service could not be reached, or
    /// Failed when its answer could not be read. Cancellation is passed on to the caller.
    public async Task<UpdateCheck> CheckAsync(Version current, Version windows, CancellationToken cancel = default)
    {
        var query = $"?product={InstallCounter.Product}&platform={InstallCounter.Platform}"
            + $"&version={InstallCounter.ThreeParts(current)}&os={InstallCounter.ThreeParts(windows)}";
        try
        {
            using var response = await _http.GetAsync(new Uri(_address, query), cancel);
            if (!response.IsSuccessStatusCode || Read(await response.Content.ReadAsStringAsync(cancel)) is not { } update)
                return new UpdateCheck(UpdateStatus.Failed, null);
            return UpdateManifest.IsNewer(update.Version, current)
                ? new UpdateCheck(UpdateStatus.Available, update)
                : new UpdateCheck(UpdateStatus.UpToDate, null);
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError)
        {
            return new UpdateCheck(UpdateStatus.Offline, null);
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The client's timeout: no answer came.
            return new UpdateCheck(UpdateStatus.Offline, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new UpdateCheck(UpdateStatus.Failed, null);
        }
    }

    /// The update a manifest describes, or null without a version. Throws on what is not JSON.
    private static UpdateInfo? Read(string text)
    {
        var manifest = JsonNode.Parse(text);
        if (UpdateManifest.ParseVersion((string?)manifest?["version"]) is not { } version)
            return null;

        // An installer needs all four of its fields; without one the update is offered as a
        // download, and so it is with a signature that is not Base64.
        UpdateInstaller? installer = null;
        var length = (long?)manifest!["length"] ?? 0;
        if ((string?)manifest["file"] is { } file && length > 0
            && (string?)manifest["sha256"] is { } sha256 && (string?)manifest["signature"] is { } signature)
        {
            try { installer = new UpdateInstaller(UpdateManifest.Link(file, UpdateManifest.DefaultDownload), length, sha256, Convert.FromBase64String(signature)); }
            catch (FormatException) { }
        }
        return new UpdateInfo(version,
            UpdateManifest.Link((string?)manifest["download"], UpdateManifest.DefaultDownload),
            UpdateManifest.Link((string?)manifest["notes"], UpdateManifest.DefaultNotes),
            installer,
            (bool?)manifest["critical"] ?? false);
    }
}
