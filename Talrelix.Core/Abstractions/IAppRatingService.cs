/*
 * Decides when to ask for feedback or a store review. Successful actions are recorded, and callers
 * ask whether a feedback prompt or an automatic review attempt is allowed. They then mark the
 * prompt as shown, postponed, answered or opted out, or mark the review as attempted.
 * ResetForDebugAsync is meant for debugging.
 */
namespace Talrelix.Core.Abstractions;

public interface IAppRatingService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task RecordSuccessfulActionAsync(CancellationToken cancellationToken = default);
    Task<bool> CanShowFeedbackPromptAsync(CancellationToken cancellationToken = default);
    Task MarkFeedbackPromptShownAsync(CancellationToken cancellationToken = default);
    Task PostponeFeedbackPromptAsync(CancellationToken cancellationToken = default);
    Task RecordFeedbackResponseAsync(CancellationToken cancellationToken = default);
    Task OptOutOfFeedbackPromptAsync(CancellationToken cancellationToken = default);
    Task<bool> CanAttemptAutomaticStoreReviewAsync(CancellationToken cancellationToken = default);
    Task MarkAutomaticStoreReviewAttemptedAsync(CancellationToken cancellationToken = default);
    Task ResetForDebugAsync(CancellationToken cancellationToken = default);
}
