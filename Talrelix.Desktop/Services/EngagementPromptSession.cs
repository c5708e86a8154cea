using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Talrelix.Core.Abstractions;

namespace Talrelix.Desktop.Services;

internal sealed class EngagementPromptSession
{
    private bool _automaticStoreReviewDeferred;

    public EngagementPromptAction SelectNextAction(
        bool canShowFeedbackPrompt,
        bool canAttemptAutomaticStoreReview)
    {
        if (canShowFeedbackPrompt)
        {
            // A feedback prompt and a Store review prompt represent separate
            // opportunities. Never show the Store request after a feedback
            // prompt in the same session.
            _automaticStoreReviewDeferred = true;
            return EngagementPromptAction.Feedback;
        }

        if (!canAttemptAutomaticStoreReview || _automaticStoreReviewDeferred)
        {
            return EngagementPromptAction.None;
        }

        return EngagementPromptAction.StoreReview;
    }

    public static async Task<bool> TryRequestStoreReviewAsync(
        IAppRatingService ratingService,
        IStoreReviewService storeReviewService,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ratingService);
        ArgumentNullException.ThrowIfNull(storeReviewService);

        // An unavailable OS service is not an attempted prompt. Preserving the
        // attempted marker in that case would permanently disable future reviews
        // solely because the current process cannot present the native sheet.
        if (!storeReviewService.TryRequestReview())
        {
            return false;
        }

        await ratingService
            .MarkAutomaticStoreReviewAttemptedAsync(cancellationToken)
            .ConfigureAwait(false);
        return true;
    }
}
