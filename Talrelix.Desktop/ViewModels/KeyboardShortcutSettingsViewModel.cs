/*
 * Backs the settings screen for one global keyboard shortcut. It shows the shortcut's formatted
 * text, lets the view record a replacement or restore a default, and mirrors the hot-key
 * coordinator's registration status. Each candidate goes through ApplyShortcutAsync: it is
 * validated, then registered with the coordinator. Only if both succeed is the shared shortcut
 * updated, redisplayed and persisted through the supplied callback. The view drives capture by
 * calling BeginRecording, then ApplyCapturedShortcutAsync, ReportUnsupportedKey or
 * CancelRecording.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Validation;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class KeyboardShortcutSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The caller's own instance, which is changed in place on success so the caller sees the new
    /// shortcut.
    /// </summary>
    private readonly KeyboardShortcut _shortcut;
    private readonly KeyboardShortcut _defaultShortcut;
    private readonly IKeyboardShortcutDisplayService _displayService;
    private readonly IGlobalHotKeyCoordinator _hotKeyCoordinator;
    private readonly Func<Task> _persistAsync;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShortcut))]
    private string _displayText;

    [ObservableProperty]
    private bool _isRegistered;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordButtonText))]
    private bool _isRecording;

    [ObservableProperty]
    private string _captureMessage = AppLocalizer.Get("Shortcut_ChooseNew");

    public KeyboardShortcutSettingsViewModel(
        KeyboardShortcut shortcut,
        KeyboardShortcut defaultShortcut,
        IKeyboardShortcutDisplayService displayService,
        IGlobalHotKeyCoordinator hotKeyCoordinator,
        Func<Task> persistAsync)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        ArgumentNullException.ThrowIfNull(defaultShortcut);
        ArgumentNullException.ThrowIfNull(displayService);
        ArgumentNullException.ThrowIfNull(hotKeyCoordinator);
        ArgumentNullException.ThrowIfNull(persistAsync);

        _shortcut = shortcut;
        // Copied so that later changes to the caller's default object cannot change what reset
        // restores.
        _defaultShortcut = CopyShortcut(defaultShortcut);
        _displayService = displayService;
        _hotKeyCoordinator = hotKeyCoordinator;
        _persistAsync = persistAsync;

        _displayText = displayService.Format(shortcut);
        _isRegistered = hotKeyCoordinator.IsRegistered;
        _statusMessage = hotKeyCoordinator.StatusMessage;
        hotKeyCoordinator.StatusChanged += OnStatusChanged;
        ResetToDefaultCommand = new AsyncRelayCommand(ResetToDefaultAsync);
    }

    /// <summary>
    /// Reads _shortcut.Key, but change notification comes only through DisplayText, which is set
    /// after Key changes.
    /// </summary>
    public bool HasShortcut => !string.IsNullOrWhiteSpace(_shortcut.Key);

    public string RecordButtonText => IsRecording
        ? AppLocalizer.Get("Shortcut_PressShortcut")
        : AppLocalizer.Get("Shortcut_ChangeShortcut");

    public IAsyncRelayCommand ResetToDefaultCommand { get; }

    public void BeginRecording()
    {
        IsRecording = true;
        CaptureMessage = AppLocalizer.Get("Shortcut_CapturePrompt");
    }

    public void CancelRecording()
    {
        IsRecording = false;
        CaptureMessage = AppLocalizer.Get("Shortcut_Cancelled");
    }

    public void ReportUnsupportedKey()
    {
        CaptureMessage = AppLocalizer.Get("Shortcut_InvalidKey");
    }

    public async Task ApplyCapturedShortcutAsync(KeyboardShortcut candidate)
    {
        await ApplyShortcutAsync(candidate, AppLocalizer.Get("Shortcut_Updated")).ConfigureAwait(true);
    }

    private async Task ResetToDefaultAsync()
    {
        IsRecording = false;
        // A fresh copy is passed so that validation and registration cannot touch the stored
        // default.
        await ApplyShortcutAsync(
            CopyShortcut(_defaultShortcut),
            AppLocalizer.Get("Shortcut_DefaultRestored")).ConfigureAwait(true);
    }

    private async Task ApplyShortcutAsync(KeyboardShortcut candidate, string successMessage)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        try
        {
            // On a validation failure the message is shown and recording stays on, so the user can
            // try another combination.
            KeyboardShortcutValidator.ValidateAndNormalize(candidate);
        }
        catch (SettingsValidationException exception)
        {
            CaptureMessage = exception.Message;
            return;
        }

        IsRecording = false;
        CaptureMessage = AppLocalizer.Get("Shortcut_Registering");
        // If the coordinator refuses, _shortcut keeps its old keys and nothing is persisted.
        if (!await _hotKeyCoordinator.UpdateShortcutAsync(candidate, CancellationToken.None).ConfigureAwait(true))
        {
            CaptureMessage = AppLocalizer.Get("Shortcut_Unavailable");
            return;
        }

        // The fields are copied rather than the reference swapped, which keeps the caller's object
        // current.
        _shortcut.Modifiers = candidate.Modifiers;
        _shortcut.Key = candidate.Key;
        DisplayText = _displayService.Format(_shortcut);
        // CaptureMessage is only set to the success text after persistence finishes, so an
        // exception here leaves "Registering" showing.
        await _persistAsync().ConfigureAwait(true);
        CaptureMessage = successMessage;
    }

    private static KeyboardShortcut CopyShortcut(KeyboardShortcut shortcut)
    {
        return new KeyboardShortcut
        {
            Modifiers = shortcut.Modifiers,
            Key = shortcut.Key
        };
    }

    private void OnStatusChanged(object? sender, EventArgs eventArgs)
    {
        // Status events may be raised off the UI thread, so bound properties are only ever set on
        // the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            RefreshStatus();
            return;
        }

        Dispatcher.UIThread.Post(RefreshStatus);
    }

    private void RefreshStatus()
    {
        IsRegistered = _hotKeyCoordinator.IsRegistered;
        StatusMessage = _hotKeyCoordinator.StatusMessage;
    }
}
