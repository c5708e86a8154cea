using System.Diagnostics;
using Avalonia.Threading;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Keeps the global shortcut registered and runs the rewrite workflow it (or the tray) triggers:
/// capture the selection, let the popup pick an action, produce the text and apply it.
/// </summary>
public sealed class GlobalHotKeyCoordinator : IGlobalHotKeyCoordinator
{
    private readonly IGlobalHotKeyService _hotKeyService;
    private readonly ITextSelectionService _textSelectionService;
    private readonly IWindowManager _windowManager;
    private readonly ISettingsStore _settingsStore;
    private readonly IEnumerable<IAiProvider> _providers;
    private readonly IAppDiagnosticsService _diagnostics;
    private readonly IAppRatingService _ratingService;
    private readonly SemaphoreSlim _registrationGate = new(1, 1);
    private IAsyncDisposable? _registration;
    private KeyboardShortcut? _registeredShortcut;
    private int _workflowRunning;
    private bool _disposed;

    public GlobalHotKeyCoordinator(
        IGlobalHotKeyService hotKeyService,
        ITextSelectionService textSelectionService,
        IWindowManager windowManager,
        ISettingsStore settingsStore,
        IEnumerable<IAiProvider> providers,
        IAppDiagnosticsService diagnostics,
        IAppRatingService ratingService)
    {
        _hotKeyService = hotKeyService;
        _textSelectionService = textSelectionService;
        _windowManager = windowManager;
        _settingsStore = settingsStore;
        _providers = providers;
        _diagnostics = diagnostics;
        _ratingService = ratingService;
    }

    public bool IsRegistered => _registration is not null;

    public string? StatusMessage { get; private set; }

    public event EventHandler? StatusChanged;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _registrationGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            if (_registration is not null)
            {
                return;
            }

            var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(true);
            await RegisterAsync(settings.KeyboardShortcut, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The global shortcut could not be registered: {0}", ex.Message);
            SetStatus(ex.Message);
        }
        finally
        {
            _registrationGate.Release();
        }
    }

    public async Task<bool> UpdateShortcutAsync(KeyboardShortcut shortcut, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shortcut);

        await _registrationGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            // The platform may refuse a second registration of the same keys, so the old one is
            // released first and taken back when the new one fails.
            var previousShortcut = _registeredShortcut;
            await ReleaseRegistrationAsync().ConfigureAwait(true);

            if (await RegisterAsync(shortcut, cancellationToken).ConfigureAwait(true))
            {
                return true;
            }

            if (previousShortcut is not null)
            {
                await RegisterAsync(previousShortcut, cancellationToken).ConfigureAwait(true);
            }

            return false;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The global shortcut could not be updated: {0}", ex.Message);
            return false;
        }
        finally
        {
            _registrationGate.Release();
        }
    }

    public async Task TriggerAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _workflowRunning, 1) == 1)
        {
            return;
        }

        try
        {
            await RunWorkflowAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning("The rewrite workflow failed: {0}", ex.Message);
        }
        finally
        {
            Volatile.Write(ref _workflowRunning, 0);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var registration = _registration;
        _registration = null;
        _ = registration?.DisposeAsync();
    }

    private async Task RunWorkflowAsync(CancellationToken cancellationToken)
    {
        // The selection is read before any Talrelix window takes the focus from the application
        // that holds it.
        ITextSelectionSession? session = null;
        try
        {
            session = await _textSelectionService.CaptureAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (TextSelectionPermissionRequiredException)
        {
            _windowManager.ShowTextSelectionPermissionOnboarding();
            return;
        }
        catch (PlatformFeatureUnavailableException ex)
        {
            Trace.TraceInformation("Continuing without a selection: {0}", ex.Message);
        }

        var action = await _windowManager.ShowPopupAsync(session?.Text, session?.PopupAnchor).ConfigureAwait(true);
        if (action is null)
        {
            return;
        }

        var mode = action.EffectiveExecutionMode;
        try
        {
            var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(true);
            var providerSettings = settings.AiProvider;
            var sourceDescription = AiProviderDisplay.Describe(providerSettings.ProviderId ?? string.Empty, providerSettings.Model);
            string output;
            if (action.Type == RewriteActionType.Ai)
            {
                var provider = _providers.FirstOrDefault(candidate =>
                        string.Equals(candidate.Id, providerSettings.ProviderId, StringComparison.Ordinal))
                    ?? throw new InvalidOperationException(AppLocalizer.Format(
                        "Provider_NotConfigured",
                        AiProviderDisplay.GetName(providerSettings.ProviderId ?? string.Empty)));

                _windowManager.ShowProcessing(action.Name, sourceDescription);
                try
                {
                    var response = await provider
                        .ProcessAsync(new AiRequest(session?.Text ?? string.Empty, action.Prompt), cancellationToken)
                        .ConfigureAwait(true);
                    output = response.ReplacementText;
                }
                finally
                {
                    _windowManager.HideProcessing();
                }
            }
            else
            {
                output = NativeActionOutputGenerator.Generate(action);
                sourceDescription = AppLocalizer.Get("Common_AppName");
            }

            await ApplyAsync(action.Name, mode, output, session, sourceDescription, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (action.IsOneTimePrompt)
            {
                _windowManager.PreserveCustomPromptDraft();
            }

            await _windowManager.ShowMessageAsync(action.Name, ex.Message).ConfigureAwait(true);
            return;
        }

        if (action.IsOneTimePrompt)
        {
            _windowManager.ClearCustomPromptDraft();
        }

        await RecordSuccessAsync(action.Type, mode).ConfigureAwait(true);

        if (mode != ActionExecutionMode.ShowResponse && session is IManualTextApplicationSession manualSession)
        {
            await _windowManager.ShowMessageAsync(action.Name, manualSession.CompletionMessage).ConfigureAwait(true);
        }
    }

    private async Task ApplyAsync(
        string actionName,
        ActionExecutionMode mode,
        string output,
        ITextSelectionSession? session,
        string sourceDescription,
        CancellationToken cancellationToken)
    {
        switch (session is null ? ActionExecutionMode.ShowResponse : mode)
        {
            case ActionExecutionMode.TransformSelection:
                await session!.ReplaceAsync(output, cancellationToken).ConfigureAwait(true);
                break;
            case ActionExecutionMode.GenerateAndInsert:
                await session!.InsertAsync(output, cancellationToken).ConfigureAwait(true);
                break;
            case ActionExecutionMode.GenerateAndCopy:
                await session!.CopyAsync(output, cancellationToken).ConfigureAwait(true);
                break;
            default:
                _windowManager.ShowResponse(actionName, output, sourceDescription);
                break;
        }
    }

    private async Task RecordSuccessAsync(RewriteActionType actionType, ActionExecutionMode mode)
    {
        try
        {
            await _diagnostics.RecordSuccessfulActionAsync(actionType, mode).ConfigureAwait(true);
            await _ratingService.RecordSuccessfulActionAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The successful action could not be recorded: {0}", ex.Message);
        }
    }

    private async Task<bool> RegisterAsync(KeyboardShortcut shortcut, CancellationToken cancellationToken)
    {
        var result = await _hotKeyService
            .RegisterAsync(shortcut, OnHotKeyPressedAsync, cancellationToken)
            .ConfigureAwait(true);
        if (result.IsSuccess)
        {
            _registration = result.Registration;
            _registeredShortcut = new KeyboardShortcut { Modifiers = shortcut.Modifiers, Key = shortcut.Key };
        }
        else if (result.Registration is not null)
        {
            await result.Registration.DisposeAsync().ConfigureAwait(true);
        }

        SetStatus(result.ErrorMessage);
        return result.IsSuccess;
    }

    private async Task ReleaseRegistrationAsync()
    {
        var registration = _registration;
        _registration = null;
        if (registration is not null)
        {
            await registration.DisposeAsync().ConfigureAwait(true);
        }
    }

    private async ValueTask OnHotKeyPressedAsync(CancellationToken cancellationToken)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            await TriggerAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() => TriggerAsync(cancellationToken));
    }

    private void SetStatus(string? message)
    {
        StatusMessage = message;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
