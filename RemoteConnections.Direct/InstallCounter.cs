using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RemoteConnections.Direct;

/// <summary>
/// Derives this machine's client id from the Microsoft MachineGuid, hashed
/// together with the product so that the same machine always gives the same id.
/// </summary>
public static class InstallationId
{
    public static string? From(string product, string machine)
    {
        // Trimmed and lower-cased first, so spacing or letter case in the stored value never
        // changes the id.
        machine = machine?.Trim().ToLowerInvariant();
        if (String.IsNullOrEmpty(machine))
            return null;

        // Only the first 16 bytes of the digest are kept, the size of a uuid; the product is part
        // of the input, so another product on this machine gets a different id.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"belsarel.com installation\n{product}\n{machine}"))[..16];
        // Sets the version nibble to 4, so the result passes IsInstall like a random id does.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
        // Sets the variant bits to 10, which makes the first hex digit of the fourth group 8, 9, a
        // or b.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexStringLower(bytes);
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    public static string? MachineId()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same key as a
            // 64-bit one.
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            // Any failure to read the registry falls back to the stored random id.
            return null;
        }
    }
}

/// Reports that this copy of the app was opened: one anonymous id posted
/// to the install counter, at most once a day.
///     Install  the machine's id, or a random uuid kept in settings
///     Product  "remote"
///     Version  the app's version, three numbers
///     OS       the Windows version, three numbers
public sealed class InstallCounter
{
    public const string Product = "remote";
    public const string Platform = "windows";

    public static readonly Uri Address = new("https://belsarel.com/api/v1/installs");

    private readonly HttpClient _http;
    private readonly IInstallCountSettings _settings;
    private readonly TimeProvider _time;
    private readonly Uri _address;
    private readonly Func<string?> _machine;
    private string? _triedDay;

    public InstallCounter(HttpClient http, IInstallCountSettings settings, TimeProvider? time = null, Uri? address = null, Func<string?>? machine = null)
    {
        _http = http;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _address = address ?? Address;
        _machine = machine ?? InstallationId.MachineId;
    }

    /// The day a report belongs to, in utc.
    public static string Day(DateTimeOffset now) =>
        now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// Always three parts: version 6.4 is 6.4.0.
    public static string ThreeParts(Version version) =>
        string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");

    /// A new random install id.
    public static string NewInstall() => Guid.NewGuid().ToString("D");

    /// The shape an install id has to have to be sent: a lower-case version 4 uuid.
    public static bool IsInstall(string? text) =>
        text is { Length: 36 }
        && Guid.TryParseExact(text, "D", out var guid)
        && guid.ToString("D") == text
        && text[14] == '4'
        && text[19] is '8' or '9' or 'a' or 'b';

    /// The id this copy reports: the machine's id if there is one, otherwise
    /// the stored random one, created first if missing; null if neither is usable.
    public static string? InstallFor(IInstallCountSettings settings, Func<string?> machine)
    {
        if (InstallationId.From(Product, machine()) is { } machineId)
            return machineId;

        // A stored value of the wrong shape is replaced, not sent.
        if (!IsInstall(settings.Install))
            settings.Install = NewInstall();

        // Read back and checked again, because the settings store may not keep what was assigned.
        return settings.Install is { } stored && IsInstall(stored)
            ? stored
            : null;
    }

    /// The whole body: these five fields and nothing else.
    public static string Body(string install, Version app, Version windows) => new JsonObject {
        ["install"] = install,
        ["product"] = Product,
        ["platform"] = Platform,
        ["version"] = ThreeParts(app),
        ["os"] = ThreeParts(windows),
    }.ToJsonString();

    /// Whether counting is enabled and today has been neither tried nor reported yet.
    public bool IsDue()
    {
        try
        {
            var today = Day(_time.GetUtcNow());
            return _settings.Enabled && _triedDay != today && _settings.LastSentDay != today;
        }
        catch (Exception)
        {
            // Any failure reading settings or the clock counts as not due, so the report is
            // skipped.
            return false;
        }
    }

    /// Whether a day was reported. A failed attempt is not repeated on the
    /// same day; cancellation is passed on to the caller.
    public async Task<bool> SendIfDueAsync(Version app, Version windows, CancellationToken cancel = default)
    {
        if (!IsDue())
            return false;

        var today = Day(_time.GetUtcNow());
        // Marked before anything can fail, so a failing or empty attempt is not retried until the
        // utc day changes.
        _triedDay = today;

        try
        {
            if (InstallFor(_settings, _machine) is not { } install)
                return false;

            using var request = new HttpRequestMessage(HttpMethod.Post, _address) {
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Body(install, app, windows))),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Only the status is used, so the body is never read.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!response.IsSuccessStatusCode)
                return false;

            // Saved only after a success status; a failed day stays unsent in settings but is
            // still skipped through _triedDay.
            _settings.LastSentDay = today;
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            return false;
        }
    }
}
