/*
 * Immutable model for a two-button confirmation dialog. The constructor rejects null, empty or
 * whitespace text for every label. The confirm and cancel commands both raise CompletionRequested,
 * with true for confirm and false for cancel, and do not disable themselves, so repeated clicks
 * raise the event again.
 */
using System;

using CommunityToolkit.Mvvm.Input;

namespace Talrelix.Desktop.ViewModels;

public sealed class WorkflowConfirmationViewModel : ViewModelBase
{
    public WorkflowConfirmationViewModel(
        string title,
        string message,
        string confirmText,
        string cancelText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(confirmText);
        ArgumentException.ThrowIfNullOrWhiteSpace(cancelText);

        Title = title;
        Message = message;
        ConfirmText = confirmText;
        CancelText = cancelText;
        ConfirmCommand = new RelayCommand(() => CompletionRequested?.Invoke(true));
        CancelCommand = new RelayCommand(() => CompletionRequested?.Invoke(false));
    }

    public string Title { get; }
    public string Message { get; }
    public string ConfirmText { get; }
    public string CancelText { get; }
    public IRelayCommand ConfirmCommand { get; }
    public IRelayCommand CancelCommand { get; }

    /// <summary>
    /// The bool tells listeners which button was chosen; closing the dialog is up to them.
    /// </summary>
    public event Action<bool>? CompletionRequested;
}
