/*
 * Keeps the rules for when to ask the user for feedback and when to try an automatic store review.
 * All counters and flags live in a DiagnosticState that JsonDiagnosticStateStore reads and
 * updates. InitializeAsync must run before either check can pass, because both checks return false
 * while FirstLaunchUtc is null. RecordSuccessfulActionAsync raises the action count that both
 * checks compare against. The Mark, Postpone, Record and OptOut methods then change the state that
 * the next check reads.
 */
using Talrelix.Core.Abstractions;

namespace Talrelix.Infrastructure.Diagnostics;

internal sealed class AppRatingService : IAppRatingService
{
    internal const int MinimumFeedbackDaysSinceFirstLaunch = 3;
    internal const int MinimumFeedbackSuccessfulActions = 5;
    internal const int MinimumStoreReviewDaysSinceFirstLaunch = 7;
    internal const int MinimumStoreReviewSuccessfulActions = 10;
    internal const int PostponeCooldownDays = 90;

    private readonly JsonDiagnosticStateStore _stateStore;
    private readonly TimeProvider _timeProvider;
    private readonly string _currentVersion;

    public AppRatingService(
        JsonDiagnosticStateStore stateStore,
        string currentVersion,
        TimeProvider? timeProvider = null)
    {
        _stateStore = stateStore;
        // A blank version is stored as "Unknown", so LastPromptedVersion comparisons still have a
        // value to match.
        _currentVersion = string.IsNullOrWhiteSpace(currentVersion) ? "Unknown" : currentVersion;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        await _stateStore.UpdateAsync(state =>
        {
            // ??= keeps the first recorded launch on later starts, so the day counts run from the
            // very first start.
            state.FirstLaunchUtc ??= now;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task RecordSuccessfulActionAsync(CancellationToken cancellationToken = default)
    {
        await _stateStore.UpdateAsync(state =>
        {
            state.SuccessfulActions++;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> CanShowFeedbackPromptAsync(CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.ReadAsync(cancellationToken).ConfigureAwait(false);
        var now = _timeProvider.GetUtcNow();

        // Exactly 3 days and 5 actions already pass, because both tests use strict less-than.
        if (state.DidOptOut
            || state.DidSubmitResponse
            || state.FirstLaunchUtc is null
            || now - state.FirstLaunchUtc.Value < TimeSpan.FromDays(MinimumFeedbackDaysSinceFirstLaunch)
            || state.SuccessfulActions < MinimumFeedbackSuccessfulActions)
        {
            return false;
        }

        // A snooze overrides the once-per-version rule. For example, postponing on day 10 blocks
        // the prompt until day 100, and then allows it even on an already-prompted version.
        if (state.SnoozeUntilUtc is not null)
        {
            return now >= state.SnoozeUntilUtc.Value;
        }

        // With no snooze set, the prompt shows at most once per app version, using an exact,
        // case-sensitive comparison.
        return !string.Equals(
            state.LastPromptedVersion,
            _currentVersion,
            StringComparison.Ordinal);
    }

    public async Task MarkFeedbackPromptShownAsync(CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        await _stateStore.UpdateAsync(state =>
        {
            state.LastPromptUtc = now;
            state.LastPromptedVersion = _currentVersion;
            // Clearing the snooze hands control back to the version rule for the next check.
            state.SnoozeUntilUtc = null;
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task PostponeFeedbackPromptAsync(CancellationToken cancellationToken = default)
    {
        // The deadline is computed once from the current time, outside the update delegate.
        var until = _timeProvider.GetUtcNow().AddDays(PostponeCooldownDays);
        return UpdateAsync(state => state.SnoozeUntilUtc = until, cancellationToken);
    }

    public Task RecordFeedbackResponseAsync(CancellationToken cancellationToken = default)
    {
        return UpdateAsync(
            state =>
            {
                state.DidSubmitResponse = true;
                state.SnoozeUntilUtc = null;
            },
            cancellationToken);
    }

    public Task OptOutOfFeedbackPromptAsync(CancellationToken cancellationToken = default)
    {
        return UpdateAsync(state => state.DidOptOut = true, cancellationToken);
    }

    public async Task<bool> CanAttemptAutomaticStoreReviewAsync(
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (state.FirstLaunchUtc is null || state.AutomaticStoreReviewAttemptedUtc is not null)
        {
            return false;
        }

        // Both bounds are inclusive: 7 full days and 10 actions are enough. The check returns
        // false for good once an attempt has been marked.
        return _timeProvider.GetUtcNow() - state.FirstLaunchUtc.Value
                   >= TimeSpan.FromDays(MinimumStoreReviewDaysSinceFirstLaunch)
               && state.SuccessfulActions >= MinimumStoreReviewSuccessfulActions;
    }

    public Task MarkAutomaticStoreReviewAttemptedAsync(CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        return UpdateAsync(
            state => state.AutomaticStoreReviewAttemptedUtc ??= now,
            cancellationToken);
    }

    public Task ResetForDebugAsync(CancellationToken cancellationToken = default)
    {
        // Backdates the first launch to 8 days ago and sets actions to 10, which meets both the
        // store-review thresholds (7 days, 10 actions) and the feedback thresholds (3 days, 5
        // actions).
        var firstLaunch = _timeProvider.GetUtcNow().AddDays(-(MinimumStoreReviewDaysSinceFirstLaunch + 1));
        return UpdateAsync(
            state =>
            {
                state.FirstLaunchUtc = firstLaunch;
                state.SuccessfulActions = MinimumStoreReviewSuccessfulActions;
                state.LastPromptUtc = null;
                state.LastPromptedVersion = null;
                state.SnoozeUntilUtc = null;
                state.DidOptOut = false;
                state.DidSubmitResponse = false;
                state.AutomaticStoreReviewAttemptedUtc = null;
            },
            cancellationToken);
    }

    /// <summary>
    /// Forwards a state mutation to the store, so the non-async methods can return its task
    /// directly.
    /// </summary>
    private async Task UpdateAsync(
        Action<DiagnosticState> update,
        CancellationToken cancellationToken)
    {
        await _stateStore.UpdateAsync(update, cancellationToken).ConfigureAwait(false);
    }
}
