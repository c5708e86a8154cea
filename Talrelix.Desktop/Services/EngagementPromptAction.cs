/*
 * Names the engagement prompt choices: none, a feedback request, or a store review.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

internal enum EngagementPromptAction
{
    None,
    Feedback,
    StoreReview
}
