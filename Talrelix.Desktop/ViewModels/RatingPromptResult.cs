/*
 * Outcome of the rating prompt: closed, or a request to open feedback.
 */
namespace Talrelix.Desktop.ViewModels;

public enum RatingPromptResult
{
    Closed,
    OpenFeedback
}
