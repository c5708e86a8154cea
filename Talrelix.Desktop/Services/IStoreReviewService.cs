/*
 * Reports whether store reviews are available and attempts a review request, returning a bool.
 */
namespace Talrelix.Desktop.Services;

public interface IStoreReviewService
{
    bool IsAvailable { get; }

    bool TryRequestReview();
}
