/*
 * Immutable feedback submission; ContactEmail is optional and defaults to null.
 */
namespace Talrelix.Core.Models;

public sealed record FeedbackRequest(
    FeedbackCategory Category,
    string Title,
    string Message,
    string? ContactEmail = null);
