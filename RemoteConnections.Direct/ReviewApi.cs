using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RemoteConnections.Direct;

/// <summary>
/// What is filled in about one review. The name is whatever the person typed.
/// </summary>
/// <param name="Rating">0 while no star is chosen, otherwise one to five.</param>
/// <param name="Name">What should be shown under the review.</param>
/// <param name="Text">What was written about this app.</param>
public sealed record ReviewDraft(int Rating, string Name, string Text)
{
    public static readonly ReviewDraft Empty = new(0, "", "");

    /// True while no star is chosen and nothing has been written down.
    [JsonIgnore]
    public bool IsEmpty => Rating == 0 && String.IsNullOrWhiteSpace(Name) && String.IsNullOrWhiteSpace(Text);
}

/// <summary>
/// How a review is checked before it is sent: the rating, the sizes and
/// the characters of the name.
/// </summary>
public static class ReviewRules
{
    public const int NameMin = 2;
    public const int NameMax = 60;
    public const int TextMin = 20;
    public const int TextMax = 800;

    /// <summary>The length of a text, counted in runes.</summary>
    public static int Length(string text) => text.EnumerateRunes().Count();

    /// Every character a name may have: anything printable in any alphabet,
    /// and plain spaces; no other separators, control, format, private-use
    /// or unassigned characters.
    public static bool IsPrintable(string name)
    {
        // Runes keep surrogate pairs whole, so an emoji is one printable character; a lone
        // surrogate comes through as the replacement character.
        foreach (var rune in name.EnumerateRunes())
        {
            // The plain space is let through before the category test, because SpaceSeparator
            // would otherwise reject it.
            if (rune.Value != ' ' && (Rune.GetUnicodeCategory(rune) is
                UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate
                or UnicodeCategory.PrivateUse or UnicodeCategory.SpaceSeparator
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.OtherNotAssigned))
                return false;
        }
        return true;
    }

    /// Two to 60 after cleaning, printable: what a name may be.
    public static bool IsNameValid(string name)
    {
        // Checked after cleaning, so "  A  b " is "A b", three runes long.
        var clean = CleanName(name);
        return Length(clean) is >= NameMin and <= NameMax && IsPrintable(clean);
    }

    /// <summary>Twenty to 800 once cleaned: what a review text may be.</summary>
    public static bool IsTextValid(string text)
    {
        // A "\r\n" counts as one rune once cleaned, so line endings do not change the length.
        var length = Length(CleanText(text));
        return length is >= TextMin and <= TextMax;
    }

    /// <summary>The first part that is wrong, or null.</summary>
    public static ReviewField? Problem(ReviewDraft draft) =>
        draft.Rating is < 1 or > 5 ? ReviewField.Rating
        : !IsNameValid(draft.Name) ? ReviewField.Name
        : !IsTextValid(draft.Text) ? ReviewField.Text
        : null;

    /// A name with its ends trimmed and every run of whitespace made one space.
    public static string CleanName(string name) =>
        String.Join(' ', (name ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// A text with its line endings made "\n" and its ends trimmed.
    public static string CleanText(string text) =>
        (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Trim();
}

/// <summary>
/// What a review came back as: success, one of the judged outcomes, or how
/// the sending failed.
/// </summary>
public abstract record ReviewOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type.
    /// </summary>
    private ReviewOutcome() { }

    /// The review was accepted.
    public sealed record Sent : ReviewOutcome;

    /// A review had been sent already.
    public sealed record AlreadySent : ReviewOutcome;

    /// Something was wrong with what was sent, <see cref="Field"/> is the
    /// server's own name for it, mapped to a <see cref="ReviewField"/>.
    public sealed record Invalid(string Field) : ReviewOutcome
    {
        /// <summary>
        /// Any field name the server sends that is not listed maps to Other.
        /// </summary>
        public ReviewField Part => Field switch
        {
            "rating" => ReviewField.Rating,
            "name" => ReviewField.Name,
            "text" => ReviewField.Text,
            _ => ReviewField.Other,
        };
    }

    /// The server cannot take a review right now.
    public sealed record TryLater : ReviewOutcome;

    /// Anything else that went wrong, <see cref="Status"/> is what the server gave.
    public sealed record Failed(int Status) : ReviewOutcome;

    /// <summary>
    /// A review that was already sent counts as done too, so the same review is not offered again.
    /// </summary>
    public bool IsDone => this is Sent or AlreadySent;
}

/// Posts one review to belsarel.com and maps the answer to a ReviewOutcome.
///     201       Sent
///     409       AlreadySent: this install has sent its review before
///     400, 422  Invalid, the body's "field" naming the part
///     429, 503  TryLater, and so is no answer at all
public sealed class ReviewSender
{
    public static readonly Uri Address = new("https://belsarel.com/api/v1/reviews");

    private readonly HttpClient _http;
    private readonly Uri _address;

    public ReviewSender(HttpClient http, Uri? address = null)
    {
        _http = http;
        _address = address ?? Address;
    }

    /// A client for reviews alone: a review is small and its answer smaller.
    public static HttpClient CreateClient() =>
        new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1 << 16 };

    /// The whole body: the name and text as ReviewRules cleans them.
    public static string Body(string install, string product, ReviewDraft draft) => new JsonObject {
        ["install"] = install,
        ["product"] = product,
        ["rating"] = draft.Rating,
        ["name"] = ReviewRules.CleanName(draft.Name),
        ["text"] = ReviewRules.CleanText(draft.Text),
    }.ToJsonString();

    public async Task<ReviewOutcome> SendAsync(string install, string product, ReviewDraft draft, CancellationToken cancel = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _address) {
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Body(install, product, draft))),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await _http.SendAsync(request, cancel);
            return (int)response.StatusCode switch {
                200 or 201 => new ReviewOutcome.Sent(),
                409 => new ReviewOutcome.AlreadySent(),
                400 or 422 => new ReviewOutcome.Invalid(await FieldAsync(response, cancel)),
                429 or 503 => new ReviewOutcome.TryLater(),
                var status => new ReviewOutcome.Failed(status),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            // Unreachable or timed out: the same review can be sent later.
            return new ReviewOutcome.TryLater();
        }
    }

    /// The "field" of a refusal, or "" when the answer names none.
    private static async Task<string> FieldAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            return (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel))?["field"] ?? "";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return "";
        }
    }
}

/// Sends this install's review for a product. Once it is done, sent now or before, that is
/// remembered and the stored draft is cleared.
public sealed class Reviewer
{
    private readonly ReviewSender _sender;
    private readonly IReviewSettings _settings;
    private readonly string _product;

    public Reviewer(ReviewSender sender, IReviewSettings settings, string product)
    {
        _sender = sender;
        _settings = settings;
        _product = product;
    }

    public async Task<ReviewOutcome> SendAsync(ReviewDraft draft, CancellationToken cancel = default)
    {
        var outcome = await _sender.SendAsync(Install(), _product, draft, cancel);
        if (outcome.IsDone)
        {
            _settings.ReviewSent = true;
            _settings.Draft = ReviewDraft.Empty;
        }
        return outcome;
    }

    /// The id the install count sends too: the machine's, otherwise the stored random one.
    private string Install()
    {
        if (InstallationId.MachineId() is { } machine && InstallationId.From(_product, machine) is { } id)
            return id;
        if (!InstallCounter.IsInstall(_settings.Install))
            _settings.Install = InstallCounter.NewInstall();
        return _settings.Install!;
    }
}
