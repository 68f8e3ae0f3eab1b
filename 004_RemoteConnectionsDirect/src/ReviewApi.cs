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
        var clean = Length(CleanText(text));
        return clean is >= TextMin and <= TextMax;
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
