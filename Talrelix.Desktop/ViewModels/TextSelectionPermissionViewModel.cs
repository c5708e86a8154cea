/*
 * View model for a prompt asking the user to grant a macOS accessibility permission needed for
 * text selection. OpenPermissionSettings requests the permission and opens the system settings,
 * and RecheckPermission polls the current state. Both catch failures from the settings service,
 * trace them, and show a localised status message instead of throwing. Continue raises
 * ContinueRequested only once a recheck has seen the permission granted, while Postpone raises
 * CloseRequested at any time. Nothing here sets IsPermissionGranted back to false.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class TextSelectionPermissionViewModel : ViewModelBase
{
    private readonly ITextSelectionPermissionSettings _permissionSettings;

    /// <summary>
    /// The generated StatusMessage property also raises change notification for HasStatusMessage,
    /// which hides the message area when the text is null or whitespace.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// Changes also notify IsPermissionInstructionsVisible, its inverse, so the instructions hide
    /// as soon as a grant is seen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPermissionInstructionsVisible))]
    private bool _isPermissionGranted;

    public TextSelectionPermissionViewModel(ITextSelectionPermissionSettings permissionSettings)
    {
        _permissionSettings = permissionSettings;
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsPermissionInstructionsVisible => !IsPermissionGranted;

    public event EventHandler? CloseRequested;

    public event EventHandler? ContinueRequested;

    public void OpenPermissionSettings()
    {
        // Clears any earlier message so a previous failure is not shown while this attempt
        // succeeds.
        StatusMessage = null;

        try
        {
            _permissionSettings.RequestPermission();
            // A false return and an exception both produce the same localised failure message.
            if (!_permissionSettings.OpenPermissionSettings())
            {
                StatusMessage = AppLocalizer.Get("Mac_AccessibilitySettingsOpenFailed");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                "The macOS Accessibility settings could not be opened: {0}", ex.Message);
            StatusMessage = AppLocalizer.Get("Mac_AccessibilitySettingsOpenFailed");
        }
    }

    public void RecheckPermission()
    {
        try
        {
            // A granted result clears the message and returns early; a denied result or a thrown
            // check both fall through to the still-missing message.
            if (_permissionSettings.IsPermissionGranted())
            {
                StatusMessage = null;
                IsPermissionGranted = true;
                return;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                "The text selection permission could not be checked: {0}", ex.Message);
        }

        StatusMessage = AppLocalizer.Get("Mac_AccessibilityStillMissing");
    }

    public void Postpone()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Continue()
    {
        // Ignored until a recheck has recorded the grant, so listeners only see ContinueRequested
        // after the permission is known.
        if (!IsPermissionGranted)
        {
            return;
        }

        ContinueRequested?.Invoke(this, EventArgs.Empty);
    }
}
