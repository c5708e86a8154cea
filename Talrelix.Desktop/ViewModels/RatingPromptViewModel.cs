/*
 * Drives a rating question: the answer is sent to diagnostics and recorded with the rating
 * service, and then Step moves to an enjoyed or not-enjoyed state. The generated properties
 * re-raise the three step flags and HasStatusMessage, and IsSubmitting blocks a second answer
 * while one is pending. Postponing and opting out pass straight to the rating service.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.ViewModels;

/// <summary>
/// Drives the contextual "do you like the app?" prompt.
/// </summary>
public sealed partial class RatingPromptViewModel : ViewModelBase
{
    private readonly IAppDiagnosticsService diagnostics;
    private readonly IAppRatingService appRatingService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuestionStep), nameof(IsEnjoyedStep), nameof(IsNotEnjoyedStep))]
    private RatingPromptStep step = RatingPromptStep.Question;

    [ObservableProperty]
    private bool isSubmitting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? statusMessage;

    public RatingPromptViewModel(
        IAppDiagnosticsService diagnostics,
        IAppRatingService ratingService)
    {
        this.diagnostics = diagnostics;
        this.appRatingService = ratingService;
    }

    public bool IsQuestionStep => Step == RatingPromptStep.Question;

    public bool IsEnjoyedStep => Step == RatingPromptStep.Enjoyed;

    public bool IsNotEnjoyedStep => Step == RatingPromptStep.NotEnjoyed;

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public async Task AnswerAsync(bool liked)
    {
        // A call made while an answer is still pending, such as a double click, does nothing.
        if (IsSubmitting)
        {
            return;
        }

        IsSubmitting = true;
        StatusMessage = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes below
            // raise their notifications there.
            var result = await diagnostics.SendAppLikeAsync(liked).ConfigureAwait(true);
            // The response is recorded whatever the vote said.
            await appRatingService.RecordFeedbackResponseAsync().ConfigureAwait(true);
            // A rejected send still advances the step and only adds a note.
            if (!result.IsAccepted)
            {
                StatusMessage = AppLocalizer.Get("Rating_AnswerNotDelivered");
            }

            Step = liked ? RatingPromptStep.Enjoyed : RatingPromptStep.NotEnjoyed;
        }
        finally
        {
            // If either call throws, the exception propagates and Step stays unchanged, but the
            // flag is still cleared so the user can answer again.
            IsSubmitting = false;
        }
    }

    /// <summary>Postpones the prompt.</summary>
    public Task PostponeAsync()
    {
        return appRatingService.PostponeFeedbackPromptAsync();
    }

    /// <summary>Dismisses the prompt for good.</summary>
    public Task OptOutAsync()
    {
        return appRatingService.OptOutOfFeedbackPromptAsync();
    }
}
