/*
 * Immutable model for a one-button message dialog. The title and message must not be null or
 * whitespace. Overlong messages are truncated, and the button label falls back to the localised
 * "OK" string. CloseCommand raises CloseRequested each time it runs.
 */
using System;

using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.ViewModels;

public sealed class WorkflowMessageViewModel : ViewModelBase
{
    private const int MaximumMessageLength = 800;

    public WorkflowMessageViewModel(string title, string message, string? buttonText = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Title = title;
        // Keeps the result at most 800 characters: an 801-character message becomes its first 799
        // characters plus "…", while exactly 800 characters are kept unchanged.
        Message = message.Length <= MaximumMessageLength
            ? message
            : $"{message[..(MaximumMessageLength - 1)]}…";
        // A null, empty or whitespace label uses the localised Common_OK text.
        ButtonText = string.IsNullOrWhiteSpace(buttonText) ? AppLocalizer.Get("Common_OK") : buttonText;
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
    }

    public string Title { get; }
    public string Message { get; }
    public string ButtonText { get; }
    public IRelayCommand CloseCommand { get; }

    public event EventHandler? CloseRequested;
}
