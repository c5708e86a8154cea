/*
 * Creates, shows, hides and closes the app's windows through one instance, which needs Attach
 * before any public method that calls EnsureAttached. The settings, onboarding, text-selection
 * permission and popup windows are created once and then reused, while message, confirmation,
 * response, rating, editor and processing windows are built per call. The popup hands its choice
 * back through a TaskCompletionSource that event handlers complete, and its last anchor picks the
 * screen for later windows. Showing settings from hidden starts access, onboarding,
 * first-use-guide, update and engagement checks, and quitting first waits for any pending
 * first-use-guide save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Owns all Talrelix windows and their lifetimes.
/// </summary>
public sealed class WindowManager : IWindowManager
{
    /// <summary>
    /// Windows and services are resolved from here at each use rather than at construction.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Tracks open response windows so CompleteQuit can close them; OnResponseWindowClosed removes
    /// each entry when its window closes.
    /// </summary>
    private readonly HashSet<RewriteResponseWindow> _responseWindows = [];
    /// <summary>
    /// Lives as long as the manager, so its choice between feedback prompt and store review can
    /// account for earlier settings shows in this run.
    /// </summary>
    private readonly EngagementPromptSession _engagementPromptSession = new();

    /// <summary>
    /// Null until Attach; the null-forgiving uses below rely on EnsureAttached having thrown while
    /// it is null.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktopLifetime;
    private SettingsWindow? _settingsWindow;
    private OnboardingWindow? _onboardingWindow;
    private TextSelectionPermissionWindow? _textSelectionPermissionWindow;
    private FirstUseGuideWindow? _firstUseGuideWindow;
    /// <summary>
    /// Created once by EnsurePopupCreated and hidden, not recreated, between uses.
    /// </summary>
    private RewritePopupWindow? _popupWindow;
    private ProcessingWindow? _processingWindow;
    /// <summary>
    /// Completion for the current ShowPopupAsync caller. It gets the chosen action, or null on
    /// dismissal, a new-action request, a newer popup request or quit. TrySetResult makes a second
    /// completion a no-op.
    /// </summary>
    private TaskCompletionSource<RewriteAction?>? _popupCompletion;
    /// <summary>
    /// Last popup anchor in physical pixels, or null to centre on the window's own screen; message,
    /// confirmation, response and processing windows reuse it.
    /// </summary>
    private PixelPoint? _lastPopupAnchor;
    private bool _ratingPromptShowing;
    private bool _ratingPromptScheduled;
    /// <summary>
    /// True when settings was visible but not active as the popup opened; selecting an action then
    /// hides settings instead of leaving it in the background.
    /// </summary>
    private bool _settingsWereBackgroundedWhenPopupOpened;
    private bool _isQuitting;
    /// <summary>
    /// Set when the guide is closed outside quitting; it stops ShowFirstUseGuideIfRequiredAsync for
    /// the rest of the run even if the saved flag was never written.
    /// </summary>
    private bool _firstUseGuideDismissedForSession;
    private ISettingsStore? _firstUseGuideSettingsStore;
    /// <summary>
    /// True from guide creation until a save of the shown flag succeeds; Quit and the guide's
    /// Closing handler retry the save while it holds.
    /// </summary>
    private bool _firstUseGuidePersistencePending;
    /// <summary>
    /// Lets the Close re-issued by the guide's Closing handler pass through after its save attempt.
    /// </summary>
    private bool _firstUseGuideCloseAfterPersistence;
    /// <summary>
    /// While the close-time save runs, further close attempts are cancelled and ignored.
    /// </summary>
    private bool _firstUseGuideClosePersistenceInProgress;
    /// <summary>
    /// Makes Quit a no-op while a deferred quit waits for the guide save.
    /// </summary>
    private bool _quitInProgress;

    public WindowManager(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Must run before any method that calls EnsureAttached; a null lifetime throws.
    /// </summary>
    public void Attach(IClassicDesktopStyleApplicationLifetime desktopLifetime)
    {
        _desktopLifetime = desktopLifetime ?? throw new ArgumentNullException(nameof(desktopLifetime));
    }

    /// <summary>
    /// Reuses one settings window, makes it the main window, optionally selects a section, restores
    /// it from minimized and activates it. HandleSettingsShownAsync runs only on a
    /// hidden-to-visible change, so re-activating a visible window does not repeat the follow-up
    /// checks.
    /// </summary>
    public void ShowSettings(string? sectionId = null)
    {
        EnsureAttached();

        if (_settingsWindow is null)
        {
            _settingsWindow = _services.GetRequiredService<SettingsWindow>();
            _settingsWindow.Icon = AppIconFactory.Create();
            _settingsWindow.Closing += OnSettingsWindowClosing;
        }

        // Set on every call, so the lifetime's main window is whichever of settings or onboarding
        // was shown last.
        _desktopLifetime!.MainWindow = _settingsWindow;

        if (sectionId is not null
            && _settingsWindow.DataContext is SettingsWindowViewModel viewModel)
        {
            viewModel.SelectSection(sectionId);
        }

        // Read before Show, which would make IsVisible true and hide the transition.
        bool windowWasVisible = _settingsWindow.IsVisible;

        if (!windowWasVisible)
        {
            _settingsWindow.Show();
        }

        if (_settingsWindow.WindowState == WindowState.Minimized)
        {
            _settingsWindow.WindowState = WindowState.Normal;
        }

        _settingsWindow.Activate();
        NotifyExplicitInteraction();

        if (!windowWasVisible)
        {
            // Not awaited; HandleSettingsShownAsync traces its own exceptions.
            _ = HandleSettingsShownAsync();
        }
    }

    /// <summary>
    /// AccessGranted is subscribed only when the window is created, so repeated shows do not stack
    /// handlers.
    /// </summary>
    public void ShowOnboarding()
    {
        EnsureAttached();

        if (_onboardingWindow is null)
        {
            _onboardingWindow = _services.GetRequiredService<OnboardingWindow>();
            _onboardingWindow.Icon = AppIconFactory.Create();
            _onboardingWindow.Closing += OnOnboardingWindowClosing;

            if (_onboardingWindow.DataContext is LicenseSettingsViewModel viewModel)
            {
                viewModel.AccessGranted += OnOnboardingAccessGranted;
            }
        }

        _desktopLifetime!.MainWindow = _onboardingWindow;

        if (!_onboardingWindow.IsVisible)
        {
            _onboardingWindow.Show();
        }

        _onboardingWindow.Activate();
        NotifyExplicitInteraction();
    }

    /// <summary>
    /// Unlike settings and onboarding, this window is not made the main window and does not notify
    /// the update coordinator.
    /// </summary>
    public void ShowTextSelectionPermissionOnboarding()
    {
        EnsureAttached();

        if (_textSelectionPermissionWindow is null)
        {
            // When the text selection service does not also implement the permission settings, the
            // call returns without showing anything; the check runs only while no window exists.
            if (_services.GetRequiredService<ITextSelectionService>()
                is not ITextSelectionPermissionSettings settings)
            {
                return;
            }

            var viewModel = new TextSelectionPermissionViewModel(settings);
            viewModel.CloseRequested += OnTextSelectionPermissionCloseRequested;
            viewModel.ContinueRequested += OnTextSelectionPermissionContinueRequested;

            _textSelectionPermissionWindow = new TextSelectionPermissionWindow(viewModel)
            {
                Icon = AppIconFactory.Create()
            };
            _textSelectionPermissionWindow.Closing += OnTextSelectionPermissionWindowClosing;
        }

        if (!_textSelectionPermissionWindow.IsVisible)
        {
            _textSelectionPermissionWindow.Show();
        }

        _textSelectionPermissionWindow.Activate();
    }

    /// <summary>
    /// Returns true when a guide is visible, whether just shown or already open. It returns false
    /// when the guide was dismissed this session, is marked completed in settings, or showing
    /// failed.
    /// </summary>
    public async Task<bool> ShowFirstUseGuideIfRequiredAsync()
    {
        EnsureAttached();

        if (_firstUseGuideDismissedForSession)
        {
            return false;
        }

        // An already open guide is only brought forward and still counts as shown.
        if (_firstUseGuideWindow?.IsVisible == true)
        {
            _firstUseGuideWindow.Activate();
            return true;
        }

        try
        {
            ISettingsStore settingsStore = _services.GetRequiredService<ISettingsStore>();
            RewriteSettings settings = await settingsStore.LoadAsync().ConfigureAwait(true);

            if (settings.General.HasCompletedFirstUseGuide)
            {
                return false;
            }

            // The view model gets the same persistence callback, so a save it triggers also clears
            // the pending flag.
            var viewModel = new FirstUseGuideViewModel(
                _services.GetRequiredService<IKeyboardShortcutDisplayService>().Format(settings.KeyboardShortcut),
                () => PersistFirstUseGuideShownAsync(settingsStore));
            viewModel.CloseRequested += OnFirstUseGuideCloseRequested;

            _firstUseGuideWindow = new FirstUseGuideWindow(viewModel)
            {
                Icon = AppIconFactory.Create()
            };
            // Kept so Quit and the Closing handler can repeat the save if the one below fails or
            // is still running.
            _firstUseGuideSettingsStore = settingsStore;
            // Set before Show, so a close during the await below sees the save as outstanding.
            _firstUseGuidePersistencePending = true;
            _firstUseGuideWindow.Closing += OnFirstUseGuideWindowClosing;
            _firstUseGuideWindow.Closed += OnFirstUseGuideWindowClosed;

            _firstUseGuideWindow.Show();
            _firstUseGuideWindow.Activate();

            // Showing it is the permanent event. Persisting the preference
            // must not make an already visible guide disappear.
            try
            {
                await PersistFirstUseGuideShownAsync(settingsStore).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("The first-use guide shown state could not be saved: {0}", ex.Message);
            }

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The first-use guide could not be shown: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reloads before saving, so settings changed since the guide opened are kept and only the
    /// completed flag is set.
    /// </summary>
    private static async Task MarkFirstUseGuideShownAsync(ISettingsStore settingsStore)
    {
        RewriteSettings settings = await settingsStore.LoadAsync().ConfigureAwait(true);

        settings.General.HasCompletedFirstUseGuide = true;
        await settingsStore.SaveAsync(settings).ConfigureAwait(true);
    }

    private async Task PersistFirstUseGuideShownAsync(ISettingsStore settingsStore)
    {
        await MarkFirstUseGuideShownAsync(settingsStore).ConfigureAwait(true);
        // Cleared only after a successful save; a thrown save leaves it true so Quit and the
        // Closing handler try again.
        _firstUseGuidePersistencePending = false;
    }

    /// <summary>
    /// Creates the popup without showing it; ShowPopupAsync then reuses that instance.
    /// </summary>
    public void PreparePopup()
    {
        EnsureAttached();
        EnsurePopupCreated();
    }

    /// <summary>
    /// A failed or negative access check opens onboarding and returns null without touching the
    /// popup. Otherwise the popup's view model is loaded, any earlier pending caller is given null,
    /// the anchor and settings state are recorded, and the popup is shown. The returned task
    /// finishes when a popup event handler or quit completes it.
    /// </summary>
    public async Task<RewriteAction?> ShowPopupAsync(
        string? selectedText = null,
        DesktopPoint? popupAnchor = null,
        bool includeAllActions = false)
    {
        EnsureAttached();

        AppAccessStatus status;

        try
        {
            var accessService = _services.GetRequiredService<IAppAccessService>();
            status = await accessService.GetStatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Talrelix access could not be verified: {0}", ex.Message);
            ShowOnboarding();
            return null;
        }

        if (!status.HasAccess)
        {
            ShowOnboarding();
            return null;
        }

        RewritePopupWindow popupWindow = EnsurePopupCreated();

        if (popupWindow.DataContext is RewritePopupViewModel viewModel)
        {
            await viewModel.LoadAsync(selectedText, includeAllActions).ConfigureAwait(true);
        }

        // An earlier caller still waiting gets null instead of waiting forever once a newer
        // request takes over.
        _popupCompletion?.TrySetResult(null);
        _popupCompletion = new TaskCompletionSource<RewriteAction?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // For example, a DesktopPoint of (120, 340) becomes PixelPoint(120, 340); no anchor clears
        // the old one, so later windows are centred on their screen.
        _lastPopupAnchor = popupAnchor is DesktopPoint anchor
            ? new PixelPoint(anchor.X, anchor.Y)
            : null;
        _settingsWereBackgroundedWhenPopupOpened = _settingsWindow is { IsVisible: true } settings
            && !settings.IsActive;

        // A popup that is already visible keeps its position and is only activated.
        if (!popupWindow.IsVisible)
        {
            ShowOnAnchoredScreen(popupWindow, _lastPopupAnchor);
        }

        popupWindow.Activate();
        NotifyExplicitInteraction();

        return await _popupCompletion.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Forwards to the popup's view model; does nothing before the popup exists.
    /// </summary>
    public void PreserveCustomPromptDraft()
    {
        if (_popupWindow?.DataContext is RewritePopupViewModel viewModel)
        {
            viewModel.PreserveCustomPromptDraft();
        }
    }

    /// <summary>
    /// Forwards to the popup's view model; does nothing before the popup exists.
    /// </summary>
    public void ClearCustomPromptDraft()
    {
        if (_popupWindow?.DataContext is RewritePopupViewModel viewModel)
        {
            viewModel.ClearCustomPromptDraft();
        }
    }

    /// <summary>
    /// Opens a modal editor owned by the settings window and throws when settings is not visible.
    /// The result is whatever the dialog closes with.
    /// </summary>
    public async Task<ActionEditorResult?> ShowActionEditorAsync(RewriteAction? action = null)
    {
        EnsureAttached();

        if (_settingsWindow is null || !_settingsWindow.IsVisible)
        {
            throw new InvalidOperationException("Settings must be open to edit an action.");
        }

        var viewModel = new ActionEditorViewModel(
            action,
            _services.GetRequiredService<IPromptImprovementService>());
        var window = new ActionEditorWindow(viewModel)
        {
            Icon = AppIconFactory.Create()
        };

        return await window.ShowDialog<ActionEditorResult?>(_settingsWindow).ConfigureAwait(true);
    }

    /// <summary>
    /// When the guide's shown flag still needs saving, the quit is deferred until that save
    /// finishes or fails, and repeated calls in the meantime return at once.
    /// </summary>
    public void Quit()
    {
        EnsureAttached();

        if (_quitInProgress)
        {
            return;
        }

        if (_firstUseGuidePersistencePending && _firstUseGuideSettingsStore is not null)
        {
            _quitInProgress = true;
            _ = PersistFirstUseGuideBeforeQuitAsync(_firstUseGuideSettingsStore);
            return;
        }

        CompleteQuit();
    }

    /// <summary>
    /// The finally block makes shutdown follow even a failed save.
    /// </summary>
    private async Task PersistFirstUseGuideBeforeQuitAsync(ISettingsStore settingsStore)
    {
        try
        {
            await PersistFirstUseGuideShownAsync(settingsStore).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The first-use guide shown state could not be saved before quitting: {0}", ex.Message);
        }
        finally
        {
            CompleteQuit();
        }
    }

    private void CompleteQuit()
    {
        // Set first so the retained windows' Closing handlers let these closes through instead of
        // hiding.
        _isQuitting = true;
        _popupCompletion?.TrySetResult(null);
        HideProcessing();

        // Iterates a copy because each Close raises Closed, and OnResponseWindowClosed then
        // removes that window from the set.
        foreach (RewriteResponseWindow responseWindow in _responseWindows.ToArray())
        {
            responseWindow.Close();
        }

        _popupWindow?.Close();
        _firstUseGuideWindow?.Close();
        _textSelectionPermissionWindow?.Close();
        _onboardingWindow?.Close();
        _settingsWindow?.Close();
        _desktopLifetime!.Shutdown();
    }

    /// <summary>
    /// Non-modal; the returned task finishes when the window closes. The window is placed on the
    /// screen of the last popup anchor.
    /// </summary>
    public Task ShowMessageAsync(string title, string message, string? buttonText = null)
    {
        EnsureAttached();

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        var window = new WorkflowMessageWindow(
            new WorkflowMessageViewModel(title, message, buttonText))
        {
            Icon = AppIconFactory.Create()
        };
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Tied to Closed, so any way the window closes completes the task.
        window.Closed += (_, _) => completion.TrySetResult();
        ShowOnAnchoredScreen(window, _lastPopupAnchor);
        window.Activate();
        return completion.Task;
    }

    public Task<bool> ShowConfirmationAsync(
        string title,
        string message,
        string confirmText,
        string cancelText)
    {
        EnsureAttached();

        var viewModel = new WorkflowConfirmationViewModel(
            title,
            message,
            confirmText,
            cancelText);
        var window = new WorkflowConfirmationWindow(viewModel)
        {
            Icon = AppIconFactory.Create()
        };
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Any result other than true, including null when closed without a choice, yields false.
        window.Closed += (_, _) => completion.TrySetResult(window.Result == true);
        ShowOnAnchoredScreen(window, _lastPopupAnchor);
        window.Activate();
        return completion.Task;
    }

    /// <summary>
    /// Returns once the window is shown; the window stays tracked until it closes so quitting can
    /// close it.
    /// </summary>
    public void ShowResponse(
        string title,
        string responseText,
        string sourceDescription)
    {
        EnsureAttached();

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(responseText);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDescription);

        var viewModel = new RewriteResponseViewModel(title, responseText, sourceDescription);
        var window = new RewriteResponseWindow(viewModel)
        {
            Icon = AppIconFactory.Create()
        };

        _responseWindows.Add(window);
        window.Closed += OnResponseWindowClosed;
        ShowOnAnchoredScreen(window, _lastPopupAnchor);
        window.Activate();
    }

    /// <summary>
    /// Runs only while settings is visible, because the dialog is modal over it, and only while no
    /// other rating prompt is showing. force skips both the eligibility check and recording the
    /// prompt as shown.
    /// </summary>
    public async Task ShowRatingPromptAsync(bool force = false)
    {
        EnsureAttached();

        if (_ratingPromptShowing || _settingsWindow is null || !_settingsWindow.IsVisible)
        {
            return;
        }

        IAppRatingService ratingService = _services.GetRequiredService<IAppRatingService>();

        if (!force && !await ratingService.CanShowFeedbackPromptAsync().ConfigureAwait(true))
        {
            return;
        }

        // Recorded as shown before the dialog opens, so a dialog that later fails still counts.
        if (!force)
        {
            await ratingService.MarkFeedbackPromptShownAsync().ConfigureAwait(true);
        }

        // Cleared in finally, so a failed dialog does not block later prompts.
        _ratingPromptShowing = true;

        try
        {
            var viewModel = new RatingPromptViewModel(
                _services.GetRequiredService<IAppDiagnosticsService>(),
                ratingService);
            var window = new RatingPromptWindow(viewModel)
            {
                Icon = AppIconFactory.Create()
            };

            RatingPromptResult? result = await window.ShowDialog<RatingPromptResult?>(_settingsWindow)
                .ConfigureAwait(true);

            // Choosing feedback moves settings to the About section, runs its feedback command and
            // brings settings forward.
            if (result == RatingPromptResult.OpenFeedback
                && _settingsWindow.DataContext is SettingsWindowViewModel settings)
            {
                settings.SelectSection("About");

                if (settings.SelectedSection?.Content is AboutSettingsViewModel about)
                {
                    about.ShowFeedbackCommand.Execute(null);
                }

                _settingsWindow.Activate();
            }
        }
        finally
        {
            _ratingPromptShowing = false;
        }
    }

    /// <summary>
    /// Replaces any current processing window and places the new one on the last anchor's screen.
    /// When the popup is visible, the processing window is activated before the popup hides, so
    /// focus moves to it.
    /// </summary>
    public void ShowProcessing(string actionName, string sourceDescription)
    {
        EnsureAttached();

        ArgumentException.ThrowIfNullOrWhiteSpace(actionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDescription);

        HideProcessing();

        var viewModel = new ProcessingViewModel(actionName, sourceDescription);
        _processingWindow = new ProcessingWindow(viewModel)
        {
            Icon = AppIconFactory.Create()
        };
        _processingWindow.Closed += OnProcessingWindowClosed;
        ShowOnAnchoredScreen(_processingWindow, _lastPopupAnchor);

        if (_popupWindow?.IsVisible == true)
        {
            _processingWindow.Activate();
            _popupWindow.Hide();
        }
    }

    /// <summary>
    /// Does nothing when no processing window exists.
    /// </summary>
    public void HideProcessing()
    {
        if (_processingWindow is null)
        {
            return;
        }

        ProcessingWindow window = _processingWindow;
        // The field is cleared and the handler detached before Close, so OnProcessingWindowClosed
        // does not run for this window.
        _processingWindow = null;
        window.Closed -= OnProcessingWindowClosed;
        window.Close();
    }

    /// <summary>
    /// Hides settings again when it was in the background as the popup opened, then hands the
    /// action to the waiting caller.
    /// </summary>
    private void OnPopupActionSelected(object? sender, RewriteAction action)
    {
        if (_settingsWereBackgroundedWhenPopupOpened)
        {
            _settingsWindow?.Hide();
        }

        _settingsWereBackgroundedWhenPopupOpened = false;
        _popupCompletion?.TrySetResult(action);
    }

    /// <summary>
    /// The waiting caller gets null, the popup hides, and settings opens on its Actions section.
    /// </summary>
    private void OnNewActionRequested(object? sender, EventArgs eventArgs)
    {
        _settingsWereBackgroundedWhenPopupOpened = false;
        _popupCompletion?.TrySetResult(null);
        _popupWindow?.Hide();
        ShowSettings();

        if (_settingsWindow?.DataContext is SettingsWindowViewModel settings)
        {
            settings.SelectSection("Actions");
        }
    }

    private void OnPopupDismissed(object? sender, EventArgs eventArgs)
    {
        _settingsWereBackgroundedWhenPopupOpened = false;
        _popupCompletion?.TrySetResult(null);
    }

    /// <summary>
    /// Clears the field when the processing window closes by some path other than HideProcessing.
    /// </summary>
    private void OnProcessingWindowClosed(object? sender, EventArgs eventArgs)
    {
        _processingWindow = null;
    }

    /// <summary>
    /// Unsubscribes and forgets the closed window, so the set holds only open windows.
    /// </summary>
    private void OnResponseWindowClosed(object? sender, EventArgs eventArgs)
    {
        if (sender is RewriteResponseWindow window)
        {
            window.Closed -= OnResponseWindowClosed;
            _responseWindows.Remove(window);
        }
    }

    /// <summary>
    /// Unless the app is quitting or the policy keeps this close reason, the close is cancelled and
    /// the window hidden, so the same instance and its state come back on the next show. The
    /// backgrounding is recorded without awaiting it.
    /// </summary>
    private void OnSettingsWindowClosing(object? sender, WindowClosingEventArgs eventArgs)
    {
        if (_isQuitting || _settingsWindow is null
            || !RetainedWindowClosePolicy.ShouldCancel(eventArgs.CloseReason))
        {
            return;
        }

        eventArgs.Cancel = true;
        _settingsWindow.Hide();
        _ = _services.GetRequiredService<IAppDiagnosticsService>().RecordBackgroundedAsync();
    }

    /// <summary>
    /// Same retain-by-hiding rule as settings, without recording diagnostics.
    /// </summary>
    private void OnOnboardingWindowClosing(object? sender, WindowClosingEventArgs eventArgs)
    {
        if (_isQuitting || _onboardingWindow is null
            || !RetainedWindowClosePolicy.ShouldCancel(eventArgs.CloseReason))
        {
            return;
        }

        eventArgs.Cancel = true;
        _onboardingWindow.Hide();
    }

    /// <summary>
    /// Same retain-by-hiding rule for the permission window.
    /// </summary>
    private void OnTextSelectionPermissionWindowClosing(object? sender, WindowClosingEventArgs eventArgs)
    {
        if (_isQuitting || _textSelectionPermissionWindow is null
            || !RetainedWindowClosePolicy.ShouldCancel(eventArgs.CloseReason))
        {
            return;
        }

        eventArgs.Cancel = true;
        _textSelectionPermissionWindow.Hide();
    }

    private void OnTextSelectionPermissionCloseRequested(object? sender, EventArgs eventArgs)
    {
        _textSelectionPermissionWindow?.Hide();
    }

    /// <summary>
    /// An async void event handler: hides the permission window, then moves on to the first-use
    /// guide.
    /// </summary>
    private async void OnTextSelectionPermissionContinueRequested(
        object? sender,
        EventArgs eventArgs)
    {
        _textSelectionPermissionWindow?.Hide();
        await ShowFirstUseGuideIfRequiredAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Marks the guide dismissed, closes it (the Closing handler may delay this until the save
    /// ends), then opens settings.
    /// </summary>
    private void OnFirstUseGuideCloseRequested(object? sender, EventArgs eventArgs)
    {
        _firstUseGuideDismissedForSession = true;
        _firstUseGuideWindow?.Close();
        ShowSettings();
    }

    /// <summary>
    /// The first close while the save is pending is cancelled, the save is awaited, and Close is
    /// issued again with the after-persistence flag set so the second pass goes through. Cancel
    /// must be set before the first await, because the Closing event reads it when the handler
    /// yields.
    /// </summary>
    private async void OnFirstUseGuideWindowClosing(
        object? sender,
        WindowClosingEventArgs eventArgs)
    {
        if (!_isQuitting)
        {
            _firstUseGuideDismissedForSession = true;
        }

        ISettingsStore? settingsStore = _firstUseGuideSettingsStore;

        // Lets the close proceed when quitting, after the save attempt, when no store is kept, or
        // when nothing is left to save.
        if (_isQuitting || _firstUseGuideCloseAfterPersistence
            || settingsStore is null || !_firstUseGuidePersistencePending)
        {
            return;
        }

        eventArgs.Cancel = true;

        if (_firstUseGuideClosePersistenceInProgress)
        {
            return;
        }

        _firstUseGuideClosePersistenceInProgress = true;

        try
        {
            await PersistFirstUseGuideShownAsync(settingsStore).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The first-use guide shown state could not be saved while closing: {0}", ex.Message);
        }
        finally
        {
            _firstUseGuideClosePersistenceInProgress = false;
            // Set even when the save failed, so the window can still close.
            _firstUseGuideCloseAfterPersistence = true;
            _firstUseGuideWindow?.Close();
        }
    }

    /// <summary>
    /// Detaches every handler from the closed guide. Shared state is reset only when it is still
    /// the current guide, so a stale window's Closed event cannot wipe a newer guide's state.
    /// </summary>
    private void OnFirstUseGuideWindowClosed(object? sender, EventArgs eventArgs)
    {
        if (sender is not FirstUseGuideWindow window)
        {
            return;
        }

        window.Closing -= OnFirstUseGuideWindowClosing;
        window.Closed -= OnFirstUseGuideWindowClosed;

        if (window.DataContext is FirstUseGuideViewModel viewModel)
        {
            viewModel.CloseRequested -= OnFirstUseGuideCloseRequested;
        }

        if (ReferenceEquals(_firstUseGuideWindow, window))
        {
            _firstUseGuideWindow = null;
            _firstUseGuideSettingsStore = null;
            _firstUseGuidePersistencePending = false;
            _firstUseGuideCloseAfterPersistence = false;
            _firstUseGuideClosePersistenceInProgress = false;
        }
    }

    /// <summary>
    /// An async void bridge from the view model event to the awaitable handler.
    /// </summary>
    private async void OnOnboardingAccessGranted(object? sender, EventArgs eventArgs)
    {
        await HandleOnboardingAccessGrantedAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Hides onboarding, refreshes the settings view model's access if settings exists, then shows
    /// settings.
    /// </summary>
    internal async Task HandleOnboardingAccessGrantedAsync()
    {
        _onboardingWindow?.Hide();

        if (_settingsWindow?.DataContext is SettingsWindowViewModel settings)
        {
            await settings.RefreshAccessAsync().ConfigureAwait(true);
        }

        ShowSettings();
    }

    /// <summary>
    /// Order matters: the permission check runs first, then diagnostics, access refresh and cloud
    /// sync. Without access, settings is hidden and onboarding shown. Otherwise at most one of
    /// permission onboarding, first-use guide, important update or engagement prompt is shown. Any
    /// exception is only traced.
    /// </summary>
    private async Task HandleSettingsShownAsync()
    {
        try
        {
            bool permissionOnboardingShown = _services
                .GetRequiredService<TextSelectionPermissionCoordinator>()
                .CheckAndShowIfRequired();
            await _services.GetRequiredService<IAppDiagnosticsService>()
                .RecordForegroundedAsync().ConfigureAwait(true);
            AppAccessStatus accessStatus = await _services.GetRequiredService<IAppAccessService>()
                .RefreshStatusAsync().ConfigureAwait(true);
            await TalrelixCloudSynchronization.SynchronizeSafelyAsync(_services, accessStatus)
                .ConfigureAwait(true);

            if (!accessStatus.HasAccess)
            {
                _settingsWindow?.Hide();
                ShowOnboarding();
                return;
            }

            // The permission window is up, so the guide and prompts wait for another settings
            // show.
            if (permissionOnboardingShown)
            {
                return;
            }

            if (await ShowFirstUseGuideIfRequiredAsync().ConfigureAwait(true))
            {
                return;
            }

            var updateCoordinator = _services.GetRequiredService<AppUpdateCoordinator>();
            await updateCoordinator.CheckAsync().ConfigureAwait(true);

            if (updateCoordinator.IsUpdateAvailable && updateCoordinator.IsImportant)
            {
                // Do not stack the less important rating prompt behind the
                // important update prompt.
                return;
            }

            // Stops a second settings show during the delay below from scheduling another prompt.
            if (_ratingPromptScheduled || _ratingPromptShowing)
            {
                return;
            }

            _ratingPromptScheduled = true;

            try
            {
                // After a 700 ms pause, visibility is checked again, because settings may have
                // been hidden meanwhile.
                await Task.Delay(TimeSpan.FromMilliseconds(700)).ConfigureAwait(true);

                if (_settingsWindow?.IsVisible == true)
                {
                    IAppRatingService ratingService = _services.GetRequiredService<IAppRatingService>();
                    bool canShowFeedbackPrompt = await ratingService.CanShowFeedbackPromptAsync()
                        .ConfigureAwait(true);
                    IStoreReviewService storeReviewService = _services.GetRequiredService<IStoreReviewService>();
                    // Store review eligibility is asked for only when the store review service is
                    // available.
                    bool canRequestStoreReview = storeReviewService.IsAvailable
                        && await ratingService.CanAttemptAutomaticStoreReviewAsync().ConfigureAwait(true);
                    // The session picks feedback, store review or any other action; any other
                    // action shows nothing.
                    EngagementPromptAction nextAction = _engagementPromptSession.SelectNextAction(
                        canShowFeedbackPrompt,
                        canRequestStoreReview);

                    if (nextAction == EngagementPromptAction.Feedback)
                    {
                        await ShowRatingPromptAsync().ConfigureAwait(true);
                    }
                    else if (nextAction == EngagementPromptAction.StoreReview)
                    {
                        await EngagementPromptSession.TryRequestStoreReviewAsync(
                                ratingService,
                                storeReviewService)
                            .ConfigureAwait(true);
                    }
                }
            }
            finally
            {
                // Cleared in finally so a failure does not block future scheduling.
                _ratingPromptScheduled = false;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The rating prompt could not be considered: {0}", ex.Message);
        }
    }

    private void EnsureAttached()
    {
        if (_desktopLifetime is null)
        {
            throw new InvalidOperationException("The desktop application lifetime is not attached.");
        }
    }

    /// <summary>
    /// Uses GetService, so a missing coordinator skips the notification; the returned task is not
    /// awaited.
    /// </summary>
    private void NotifyExplicitInteraction()
    {
        _services.GetService<AppUpdateCoordinator>()?.NotifyExplicitInteractionAsync();
    }

    /// <summary>
    /// Subscribes to popup and view model events only at creation, so reuse never adds duplicate
    /// handlers.
    /// </summary>
    private RewritePopupWindow EnsurePopupCreated()
    {
        if (_popupWindow is not null)
        {
            return _popupWindow;
        }

        _popupWindow = _services.GetRequiredService<RewritePopupWindow>();
        _popupWindow.Icon = AppIconFactory.Create();
        _popupWindow.Dismissed += OnPopupDismissed;

        if (_popupWindow.DataContext is RewritePopupViewModel viewModel)
        {
            viewModel.ActionSelected += OnPopupActionSelected;
            viewModel.NewActionRequested += OnNewActionRequested;
        }

        return _popupWindow;
    }

    /// <summary>
    /// With an anchor the startup location is Manual so the position set here is kept. The window
    /// is centred right after Show and once more at Background priority, after layout has updated
    /// its bounds.
    /// </summary>
    private static void ShowOnAnchoredScreen(Window window, PixelPoint? anchor)
    {
        window.WindowStartupLocation = anchor is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.Manual;
        window.Show();
        CenterOnTargetScreen(window, anchor);

        // The window scaling is not guaranteed to be complete on the first
        // layout pass. Normalize once more without mutating the user's size.
        Dispatcher.UIThread.Post(() =>
        {
            if (window.IsVisible)
            {
                CenterOnTargetScreen(window, anchor);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The screen comes from the anchor point, else the screen holding the window, else the primary
    /// screen; with none found the window is left where it is.
    /// </summary>
    private static void CenterOnTargetScreen(Window window, PixelPoint? anchor)
    {
        Screen? screen = anchor is PixelPoint point
            ? window.Screens.ScreenFromPoint(point)
            : window.Screens.ScreenFromWindow(window);
        screen ??= window.Screens.Primary;

        if (screen is null)
        {
            return;
        }

        PixelRect workingArea = screen.WorkingArea;
        // Bounds are device-independent, so they are scaled to pixels, rounded up and kept at
        // least 1. For example, 800 by 600 at scaling 1.5 gives 1200 by 900; in a working area at
        // (0, 0) sized 1920 by 1040 the position is ((1920 − 1200) / 2, (1040 − 900) / 2) = (360,
        // 70).
        int width = Math.Max(1, (int)Math.Ceiling(window.Bounds.Width * screen.Scaling));
        int height = Math.Max(1, (int)Math.Ceiling(window.Bounds.Height * screen.Scaling));

        window.Position = new PixelPoint(
            workingArea.X + (workingArea.Width - width) / 2,
            workingArea.Y + (workingArea.Height - height) / 2);
    }
}
