/*
 * Tests AppRatingService, which decides when to show an in-app feedback prompt and when to attempt
 * an automatic store review. It keeps its state in a JsonDiagnosticStateStore under temporary app
 * paths and reads time from a manual clock. Thresholds come from the service's public constants,
 * and each boundary is checked one day before it is met and again on the day it is met. A second
 * service built on the same paths with a different version string checks which state carries
 * across versions.
 */
using Talrelix.Infrastructure.Diagnostics;

namespace Talrelix.Infrastructure.Tests;

public sealed class AppRatingServiceTests : IDisposable
{
    /// <summary>
    /// Removed in Dispose; xUnit builds a new instance for each test, so each test starts with no
    /// state file.
    /// </summary>
    private readonly TemporaryAppPaths paths = new();
    private readonly ManualTimeProvider clock = new(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));

    public void Dispose() => paths.Dispose();

    [Fact]
    public async Task FeedbackPromptWaitsForDaysAndActionsAndShowsOncePerVersionUnlessSnoozed()
    {
        using var store = new JsonDiagnosticStateStore(paths);
        var rating = new AppRatingService(store, "1.0.0", clock);

        // Checked before InitializeAsync, from whose first-launch time the day thresholds are
        // counted.
        Assert.False(await rating.CanShowFeedbackPromptAsync());
        await rating.InitializeAsync();
        await RecordActionsAsync(rating, AppRatingService.MinimumFeedbackSuccessfulActions);
        // Enough actions, but one day short of the minimum wait.
        clock.UtcNow = clock.UtcNow.AddDays(AppRatingService.MinimumFeedbackDaysSinceFirstLaunch - 1);
        Assert.False(await rating.CanShowFeedbackPromptAsync());
        clock.UtcNow = clock.UtcNow.AddDays(1);
        Assert.True(await rating.CanShowFeedbackPromptAsync());

        await rating.MarkFeedbackPromptShownAsync();
        Assert.False(await rating.CanShowFeedbackPromptAsync());
        // A separate store on the same paths with version "1.1.0" may show the prompt again, so
        // the shown mark applies only to the version that showed it.
        using (var nextVersionStore = new JsonDiagnosticStateStore(paths))
        {
            Assert.True(await new AppRatingService(nextVersionStore, "1.1.0", clock).CanShowFeedbackPromptAsync());
        }

        await rating.PostponeFeedbackPromptAsync();
        // Postponing starts a cooldown measured from the clock at the time of the call.
        clock.UtcNow = clock.UtcNow.AddDays(AppRatingService.PostponeCooldownDays - 1);
        Assert.False(await rating.CanShowFeedbackPromptAsync());
        clock.UtcNow = clock.UtcNow.AddDays(1);
        Assert.True(await rating.CanShowFeedbackPromptAsync());
    }

    [Fact]
    public async Task TooFewActionsKeepThePromptHidden()
    {
        using var store = new JsonDiagnosticStateStore(paths);
        var rating = new AppRatingService(store, "1.0.0", clock);
        await rating.InitializeAsync();
        await RecordActionsAsync(rating, AppRatingService.MinimumFeedbackSuccessfulActions - 1);
        // Thirty days of waiting cannot make up for one missing action.
        clock.UtcNow = clock.UtcNow.AddDays(30);

        Assert.False(await rating.CanShowFeedbackPromptAsync());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OptOutOrAResponseEndsThePromptForGood(bool optOut)
    {
        using var store = new JsonDiagnosticStateStore(paths);
        var rating = new AppRatingService(store, "1.0.0", clock);
        // After ResetForDebugAsync the prompt can show with no actions recorded and no time
        // passed.
        await rating.ResetForDebugAsync();
        Assert.True(await rating.CanShowFeedbackPromptAsync());

        await (optOut ? rating.OptOutOfFeedbackPromptAsync() : rating.RecordFeedbackResponseAsync());
        clock.UtcNow = clock.UtcNow.AddYears(1);

        // Neither a year of waiting nor a new version brings the prompt back.
        Assert.False(await new AppRatingService(store, "2.0.0", clock).CanShowFeedbackPromptAsync());
    }

    [Fact]
    public async Task AutomaticStoreReviewIsAttemptedOnceAfterItsThresholds()
    {
        using var store = new JsonDiagnosticStateStore(paths);
        var rating = new AppRatingService(store, "1.0.0", clock);
        await rating.InitializeAsync();
        await RecordActionsAsync(rating, AppRatingService.MinimumStoreReviewSuccessfulActions);
        clock.UtcNow = clock.UtcNow.AddDays(AppRatingService.MinimumStoreReviewDaysSinceFirstLaunch - 1);
        Assert.False(await rating.CanAttemptAutomaticStoreReviewAsync());
        clock.UtcNow = clock.UtcNow.AddDays(1);
        Assert.True(await rating.CanAttemptAutomaticStoreReviewAsync());

        await rating.MarkAutomaticStoreReviewAttemptedAsync();

        // The automatic review is attempted only once.
        Assert.False(await rating.CanAttemptAutomaticStoreReviewAsync());
    }

    [Fact]
    public async Task UnreadableStateStartsFresh()
    {
        Directory.CreateDirectory(paths.SettingsDirectory);
        // Writes invalid JSON to the file name the store reads.
        await File.WriteAllTextAsync(Path.Combine(paths.SettingsDirectory, "diagnostic-state.json"), "[broken");
        using var store = new JsonDiagnosticStateStore(paths);

        await new AppRatingService(store, "1.0.0", clock).RecordSuccessfulActionAsync();

        // The broken file is dropped and counting starts from zero, so one recorded action gives 1
        // instead of an exception.
        Assert.Equal(1, (await store.ReadAsync()).SuccessfulActions);
    }

    private static async Task RecordActionsAsync(AppRatingService rating, int count)
    {
        for (var index = 0; index < count; index++)
        {
            await rating.RecordSuccessfulActionAsync();
        }
    }
}
