/*
 * Steps of the rating prompt: the initial question and its enjoyed or not-enjoyed branches.
 */
namespace Talrelix.Desktop.ViewModels;

public enum RatingPromptStep
{
    Question,
    Enjoyed,
    NotEnjoyed
}
