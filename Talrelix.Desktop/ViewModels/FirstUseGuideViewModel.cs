/*
 * Drives a three-step first-use guide in which Back and Next move CurrentStep between 0 and 2.
 * Next on the last step, or Skip at any step, runs the injected completion callback. While that
 * callback runs, IsCompleting disables all three commands. On success CloseRequested fires; on
 * failure a localized status message appears and the guide stays open. The step flags, counter and
 * button text are refreshed through change notifications on CurrentStep.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class FirstUseGuideViewModel : ViewModelBase
{
    /// <summary>
    /// Steps are zero-based, so step 0 shows a counter of 1 of 3.
    /// </summary>
    private const int LastStepIndex = 2;
    private readonly Func<Task> _completeAsync;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFirstStep))]
    [NotifyPropertyChangedFor(nameof(IsSecondStep))]
    [NotifyPropertyChangedFor(nameof(IsThirdStep))]
    [NotifyPropertyChangedFor(nameof(StepCounter))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    private int currentStep;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? statusMessage;

    [ObservableProperty]private bool isCompleting;

    public FirstUseGuideViewModel(string shortcut, Func<Task> completeAsync)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shortcut);
        ArgumentNullException.ThrowIfNull(completeAsync);
        Shortcut = shortcut;
        _completeAsync = completeAsync;
        // These CanExecute predicates read CurrentStep and IsCompleting, so the change hooks below
        // must call NotifyCanExecuteChanged or the buttons keep stale enabled states.
        BackCommand = new RelayCommand(GoBack, () => CurrentStep > 0 && !IsCompleting);
        NextCommand = new AsyncRelayCommand(GoNextAsync, () => !IsCompleting);
        SkipCommand = new AsyncRelayCommand(CompleteGuideAsync, () => !IsCompleting);
    }

    public string Shortcut { get; }

    public bool IsFirstStep => CurrentStep == 0;

    public bool IsSecondStep => CurrentStep == 1;

    public bool IsThirdStep => CurrentStep == LastStepIndex;

    public string StepCounter => AppLocalizer.Format("Guide_StepCounter", CurrentStep + 1, LastStepIndex + 1);

    public string NextButtonText => AppLocalizer.Get(IsThirdStep ? "Guide_Finish" : "Guide_Next");

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public IRelayCommand BackCommand { get; }

    public IAsyncRelayCommand NextCommand { get; }

    public IAsyncRelayCommand SkipCommand { get; }

    public event EventHandler? CloseRequested;

    partial void OnCurrentStepChanged(int value)
    {
        // Only Back depends on the step, while Next and Skip depend solely on IsCompleting.
        BackCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsCompletingChanged(bool value)
    {
        BackCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        SkipCommand.NotifyCanExecuteChanged();
    }

    private void GoBack()
    {
        // Repeats the CanExecute check in case Execute is called directly.
        if (CurrentStep > 0)
        {
            CurrentStep -= 1;
        }
    }

    private async Task GoNextAsync()
    {
        if (!IsThirdStep)
        {
            CurrentStep += 1;
            return;
        }

        await CompleteGuideAsync().ConfigureAwait(true);
    }

    private async Task CompleteGuideAsync()
    {
        // Next on the last step and Skip share this path, so a second call while saving returns
        // without running the callback twice.
        if (IsCompleting)
        {
            return;
        }

        IsCompleting = true;
        // Clears an earlier failure message before a retry.
        StatusMessage = null;
        try
        {
            await _completeAsync().ConfigureAwait(true);
            // Close is raised only after the callback completes without throwing.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("The first-use guide state could not be saved: {0}", exception.Message);
            StatusMessage = AppLocalizer.Get("Guide_SaveFailed");
        }
        finally
        {
            // Reset even on failure so the user can retry through Next or Skip.
            IsCompleting = false;
        }
    }
}
