/*
 * Runs the install counter and the reviewer against the test service from DirectService. Their
 * settings live in small in-memory classes, so the tests can see what the code stores.
 */
using System.Text.Json.Nodes;
using RemoteConnections.Direct;
using static RemoteConnections.Tests.Direct.DirectService;

namespace RemoteConnections.Tests.Direct;

public class ReportTests
{
    sealed class CountSettings : IInstallCountSettings
    {
        /// <summary>
        /// Counting is always allowed here.
        /// </summary>
        public bool Enabled => true;
        public string? Install { get; set; }
        public string? LastSentDay { get; set; }
    }

    /// <summary>
    /// A TimeProvider whose time moves only when the test sets Now, so the next day can be reached
    /// at once.
    /// </summary>
    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    sealed class ReviewSettings : IReviewSettings
    {
        public string? Install { get; set; }
        public bool ReviewSent { get; set; }
        public ReviewDraft Draft { get; set; } = ReviewDraft.Empty;
    }

    static readonly ReviewDraft Good = new(5, "  Ada   Lovelace ", "Connects to everything I use, every day.");

    static Reviewer NewReviewer(ReviewSettings settings, string address = "api/v1/reviews") =>
        new(new ReviewSender(Http, At(address)), settings, "remote");

    [Fact]
    public async Task InstallCountIsPostedOnceADay()
    {
        var settings = new CountSettings();
        var clock = new Clock(DateTimeOffset.UtcNow);
        // Each call builds a fresh counter over the same settings, as a restart would.
        InstallCounter Counter() => new(Http, settings, clock, At("api/v1/installs"), () => null);
        // Asks the service how many days it has recorded for this install.
        async Task<int> Counted() =>
            JsonNode.Parse(await Http.GetStringAsync(At($"api/v1/installs?install={settings.Install}")))!["days"]!.AsArray().Count;

        var counter = Counter();
        Assert.True(await counter.SendIfDueAsync(new Version(6, 4), Windows));
        Assert.False(await counter.SendIfDueAsync(new Version(6, 4), Windows));
        // A new start on the same day finds the day in the settings.
        Assert.False(await Counter().SendIfDueAsync(new Version(6, 4), Windows));
        Assert.Equal(1, await Counted());

        // A day later the same counter sends again, and the service then holds two days.
        clock.Now = clock.Now.AddDays(1);
        Assert.True(await counter.SendIfDueAsync(new Version(6, 4), Windows));
        Assert.Equal(2, await Counted());
    }

    [Fact]
    public async Task ReviewIsSentOnce()
    {
        var settings = new ReviewSettings { Draft = Good };
        var reviewer = NewReviewer(settings);
        Assert.IsType<ReviewOutcome.Sent>(await reviewer.SendAsync(Good));
        Assert.True(settings.ReviewSent);
        // A sent review clears the saved draft, and a later send returns AlreadySent.
        Assert.True(settings.Draft.IsEmpty);
        Assert.IsType<ReviewOutcome.AlreadySent>(await reviewer.SendAsync(Good));
    }

    [Fact]
    public async Task ReviewRefusedForAFieldOrBusy()
    {
        var settings = new ReviewSettings();
        // "Too short." is refused as Invalid, and the refusal names the Text field.
        var refused = Assert.IsType<ReviewOutcome.Invalid>(await NewReviewer(settings).SendAsync(Good with { Text = "Too short." }));
        Assert.Equal(ReviewField.Text, refused.Part);
        // An address with busy=1 gives TryLater, and neither failure marks the review as sent.
        Assert.IsType<ReviewOutcome.TryLater>(await NewReviewer(settings, "api/v1/reviews?busy=1").SendAsync(Good));
        Assert.False(settings.ReviewSent);
    }
}
