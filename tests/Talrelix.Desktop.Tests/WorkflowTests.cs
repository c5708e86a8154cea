/*
 * Drives the rewrite workflow from a hot key trigger through WorkflowHarness. The harness builds
 * the real window manager, hot key coordinator, popup, lm-studio provider and JSON stores, and
 * uses doubles for text selection, hot keys, access and diagnostics. A test creates a harness with
 * its actions, triggers the coordinator and acts in the popup once it is visible. It then reads
 * the double's field text, the recorded successes, the windows opened, and the request bodies that
 * the local AI server captured. The doubles keep their state in plain members that tests both set
 * and read.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;
using Talrelix.Infrastructure.Diagnostics;
using Talrelix.Infrastructure.Persistence;
using Talrelix.Providers.OpenAI;

namespace Talrelix.Desktop.Tests;

/// <summary>
/// The rewrite workflow from <see cref="IGlobalHotKeyCoordinator.TriggerAsync"/> through the real window manager,
/// popup, providers and stores; only the OS-level selection and hot key services and the access answer are doubles.
/// </summary>
public sealed class WorkflowTests
{
    [AvaloniaFact]
    public async Task Password_action_replaces_the_selection_with_a_valid_password()
    {
        using var harness = await WorkflowHarness.CreateAsync(new RewriteAction
        {
            Id = Guid.NewGuid(),
            Name = "Password",
            Type = RewriteActionType.SecurePassword,
            PasswordOptions = new SecurePasswordOptions { Length = 20, SpecialCharacters = "@%" }
        });

        // ExecuteShortcut(1) runs the first action, which here is the only one.
        await harness.RunAsync(popup => popup.ExecuteShortcut(1));

        var password = harness.Selection.FieldText;
        // The password replaces the selection. It must be exactly 20 characters, include an
        // upper-case letter, a lower-case letter, a digit and one of the two allowed special
        // characters, and use only ASCII letters, digits, @ and %.
        Assert.Equal(20, password.Length);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, character => character is '@' or '%');
        Assert.All(password, character => Assert.True(char.IsAsciiLetterOrDigit(character) || character is '@' or '%'));
        // One success is recorded, and generating a password counts as the GenerateAndInsert mode.
        Assert.Equal([(RewriteActionType.SecurePassword, ActionExecutionMode.GenerateAndInsert)], harness.Diagnostics.Successes);
        // The rating state on disk counts the same single success.
        Assert.Equal(1, (await harness.RatingState.ReadAsync()).SuccessfulActions);
    }

    [AvaloniaFact]
    public async Task Ai_action_with_show_response_opens_the_providers_text()
    {
        using var harness = await WorkflowHarness.CreateAsync(new RewriteAction
        {
            Id = Guid.NewGuid(),
            Name = "Summarize",
            Prompt = "Summarize the text",
            Type = RewriteActionType.Ai,
            ExecutionMode = ActionExecutionMode.ShowResponse
        });
        // Only one answer is queued, so any second request would get the 404 fallback and fail the
        // test.
        harness.Server.Respond(200, """{"output_text":"A short summary."}""");

        await harness.RunAsync(popup => popup.ExecuteShortcut(1));

        var response = Assert.Single(harness.Opened.OfType<RewriteResponseWindow>());
        Assert.Equal("A short summary.", Assert.IsType<RewriteResponseViewModel>(response.DataContext).ResponseText);
        // Exactly one request reached the server. The selected text is its input, and the action's
        // prompt starts its instructions.
        var request = JsonDocument.Parse(Assert.Single(harness.Server.Bodies)).RootElement;
        Assert.Equal("selected words", request.GetProperty("input").GetString());
        Assert.StartsWith("Summarize the text", request.GetProperty("instructions").GetString());
        // In ShowResponse mode the field keeps its text and only the response window shows the
        // result.
        Assert.Equal("selected words", harness.Selection.FieldText);
        // No processing window may remain visible after the run ends.
        Assert.DoesNotContain(harness.Opened.OfType<ProcessingWindow>(), window => window.IsVisible);
        Assert.Single(harness.Diagnostics.Successes);
    }

    [AvaloniaFact]
    public async Task Provider_failure_shows_the_error_and_keeps_the_custom_prompt_draft()
    {
        using var harness = await WorkflowHarness.CreateAsync();
        harness.Server.Respond(500, """{"error":{"message":"The model crashed."}}""");

        // The run is kept pending because the error window it shows must be closed before the run
        // is awaited.
        var run = harness.RunAsync(popup =>
        {
            popup.IsCustomPromptExpanded = true;
            popup.CustomPrompt = "Translate to French";
            popup.SubmitCustomPrompt();
        });
        var message = await harness.WaitForAsync(() => harness.Opened.OfType<WorkflowMessageWindow>().FirstOrDefault());
        // The provider's error message from the 500 body is what the window shows.
        Assert.Equal("The model crashed.", Assert.IsType<WorkflowMessageViewModel>(message.DataContext).Message);
        message.Close();
        await run;

        // A failed request records no success.
        Assert.Empty(harness.Diagnostics.Successes);
        // A second trigger reopens the popup, which must still hold the custom prompt draft that
        // was never sent and keep its panel expanded.
        _ = harness.Coordinator.TriggerAsync();
        await harness.WaitForAsync(() => harness.PopupWindow.IsVisible ? harness.Popup : null);
        Assert.Equal("Translate to French", harness.Popup.CustomPrompt);
        Assert.True(harness.Popup.IsCustomPromptExpanded);
    }

    [AvaloniaFact]
    public async Task Trigger_without_access_opens_onboarding_and_runs_nothing()
    {
        using var harness = await WorkflowHarness.CreateAsync(new RewriteAction
        {
            Id = Guid.NewGuid(),
            Name = "Password",
            Type = RewriteActionType.SecurePassword
        });
        // TrialExpired makes the access double report an expired trial on the next status check.
        harness.Access.Kind = AppAccessKind.TrialExpired;

        await harness.Coordinator.TriggerAsync();

        Assert.True(Assert.Single(harness.Opened.OfType<OnboardingWindow>()).IsVisible);
        Assert.False(harness.PopupWindow.IsVisible);
        // Without access the field is left untouched and nothing is recorded.
        Assert.Equal("selected words", harness.Selection.FieldText);
        Assert.Empty(harness.Diagnostics.Successes);
    }

    [AvaloniaFact]
    public async Task Trigger_without_selection_permission_opens_the_permission_onboarding()
    {
        using var harness = await WorkflowHarness.CreateAsync();
        // Capture now throws TextSelectionPermissionRequiredException, and the permission window
        // must open instead of the popup.
        harness.Selection.PermissionGranted = false;

        await harness.Coordinator.TriggerAsync();

        Assert.True(Assert.Single(harness.Opened.OfType<TextSelectionPermissionWindow>()).IsVisible);
        Assert.False(harness.PopupWindow.IsVisible);
    }

    [AvaloniaFact]
    public async Task Shortcut_update_that_fails_keeps_the_old_registration()
    {
        using var harness = await WorkflowHarness.CreateAsync();
        var saved = (await harness.Settings.LoadAsync()).KeyboardShortcut;
        // Registers the saved Control+R shortcut so that a failed change has a registration to
        // keep.
        await harness.Coordinator.StartAsync();
        var persisted = 0;
        // persisted counts calls to the save callback, which shows whether a refused shortcut was
        // ever saved.
        var viewModel = new KeyboardShortcutSettingsViewModel(
            saved,
            saved,
            new ShortcutText(),
            harness.Coordinator,
            () => { persisted++; return Task.CompletedTask; });
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        Assert.True(viewModel.HasShortcut);

        // Refused is compared case-insensitively against the key, so registering Control+X fails.
        harness.HotKeys.Refused.Add("X");
        await viewModel.ApplyCapturedShortcutAsync(new KeyboardShortcut { Modifiers = ShortcutModifiers.Control, Key = "X" });

        Assert.Equal(0, persisted);
        Assert.Equal(AppLocalizer.Get("Shortcut_Unavailable"), viewModel.CaptureMessage);
        Assert.True(harness.Coordinator.IsRegistered);
        // The old registration is still active and is the only one.
        Assert.Equal(["Control+R"], harness.HotKeys.Active);

        // The lowercase k is stored as Alt+K by HotKeyDouble, and this time the callback runs
        // once.
        await viewModel.ApplyCapturedShortcutAsync(new KeyboardShortcut { Modifiers = ShortcutModifiers.Alt, Key = "k" });

        Assert.Equal(1, persisted);
        Assert.Equal(["Alt+K"], harness.HotKeys.Active);
        Assert.Contains(nameof(viewModel.HasShortcut), changed);
        // PressAsync fires the newest registration, so the popup must open through the new
        // shortcut.
        _ = harness.HotKeys.PressAsync();
        await harness.WaitForAsync(() => harness.PopupWindow.IsVisible ? harness.Popup : null);
    }

    private sealed class ShortcutText : IKeyboardShortcutDisplayService
    {
        /// <summary>
        /// Builds the display text the same way HotKeyDouble formats keys, minus the uppercasing.
        /// </summary>
        public string Format(KeyboardShortcut shortcut) => $"{shortcut.Modifiers}+{shortcut.Key}";
    }
}

/// <summary>The program's workflow services over a temporary settings folder and a local AI server.</summary>
internal sealed class WorkflowHarness : IDisposable
{
    /// <summary>
    /// Each harness gets its own folder, which Dispose deletes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("talrelix-workflow-").FullName;
    private readonly IDisposable _openedHandler;
    /// <summary>
    /// Set in CreateAsync, the only way a harness is built.
    /// </summary>
    private ServiceProvider _services = null!;

    private WorkflowHarness()
    {
        // Records every window opened anywhere while the harness lives, including windows the
        // window manager creates.
        _openedHandler = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
    }

    public LocalAiServer Server { get; } = new();
    public SelectionDouble Selection { get; } = new();
    public HotKeyDouble HotKeys { get; } = new();
    public AccessDouble Access { get; } = new();
    public DiagnosticsDouble Diagnostics { get; } = new();
    public List<Window> Opened { get; } = [];
    public ISettingsStore Settings { get; private set; } = null!;
    public JsonDiagnosticStateStore RatingState { get; private set; } = null!;
    public IGlobalHotKeyCoordinator Coordinator { get; private set; } = null!;
    public RewritePopupViewModel Popup { get; private set; } = null!;
    public RewritePopupWindow PopupWindow { get; private set; } = null!;

    public static async Task<WorkflowHarness> CreateAsync(params RewriteAction[] actions)
    {
        var harness = new WorkflowHarness();
        var paths = new TempPaths(harness._directory);
        var settingsStore = new JsonSettingsStore(
            paths,
            new DefaultSettingsProvider(new KeyboardShortcut { Modifiers = ShortcutModifiers.Control, Key = "R" }));
        // The first load returns the defaults. They are then pointed at the local server and saved
        // before any service starts.
        var settings = await settingsStore.LoadAsync();
        settings.AiProvider.ProviderId = "lm-studio";
        settings.AiProvider.Model = "local-model";
        settings.AiProvider.Endpoint = new Uri(harness.Server.BaseAddress, "v1/");
        settings.AiProvider.Configurations.Clear();
        // Replaces the default actions with exactly the given ones. When none are given, the list
        // is empty.
        settings.Actions = [.. actions];
        await settingsStore.SaveAsync(settings);

        var services = new ServiceCollection();
        services.AddSingleton<ISettingsStore>(settingsStore);
        services.AddSingleton<IAppAccessService>(harness.Access);
        services.AddSingleton<ITextSelectionService>(harness.Selection);
        services.AddSingleton<IGlobalHotKeyService>(harness.HotKeys);
        services.AddSingleton<IAppDiagnosticsService>(harness.Diagnostics);
        // The rating service and RatingState use the same state store instance, so the test reads
        // the counts the service writes.
        services.AddSingleton(new JsonDiagnosticStateStore(paths));
        services.AddSingleton<IAppRatingService>(provider =>
            new AppRatingService(provider.GetRequiredService<JsonDiagnosticStateStore>(), "1.0.0"));
        services.AddSingleton<IAiProvider>(_ => new LmStudioProvider(new HttpClient(), settingsStore));
        services.AddSingleton<IWindowManager, WindowManager>();
        services.AddSingleton<IGlobalHotKeyCoordinator, GlobalHotKeyCoordinator>();
        // The popup view model and window are singletons, so Popup and PopupWindow are the
        // instances the graph hands out.
        services.AddSingleton(provider => new RewritePopupViewModel(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton(provider => new RewritePopupWindow(provider.GetRequiredService<RewritePopupViewModel>()));
        services.AddSingleton(_ => new OnboardingWindow());
        harness._services = services.BuildServiceProvider();

        // Attach gives the window manager a fresh lifetime, and PreparePopup readies the popup,
        // before any test triggers the workflow.
        var windowManager = harness._services.GetRequiredService<IWindowManager>();
        windowManager.Attach(new ClassicDesktopStyleApplicationLifetime());
        windowManager.PreparePopup();
        harness.Settings = settingsStore;
        harness.RatingState = harness._services.GetRequiredService<JsonDiagnosticStateStore>();
        harness.Coordinator = harness._services.GetRequiredService<IGlobalHotKeyCoordinator>();
        harness.Popup = harness._services.GetRequiredService<RewritePopupViewModel>();
        harness.PopupWindow = harness._services.GetRequiredService<RewritePopupWindow>();
        return harness;
    }

    /// <summary>Triggers the workflow, lets <paramref name="choose"/> act in the shown popup, and waits for the end.</summary>
    public async Task RunAsync(Action<RewritePopupViewModel> choose)
    {
        // The trigger runs without an await so the popup can be driven while the run is pending.
        var run = Coordinator.TriggerAsync();
        await WaitForAsync(() => PopupWindow.IsVisible ? Popup : null);
        choose(Popup);
        // WaitForAsync watches for completion first, and the await that follows then rethrows any
        // exception from the run.
        await WaitForAsync(() => run.IsCompleted ? run : null);
        await run;
    }

    public Task<T> WaitForAsync<T>(Func<T?> probe) where T : class => DesktopHarness.WaitForAsync(probe);

    public void Dispose()
    {
        // Recorded windows are closed before the services and server are disposed and the folder
        // is deleted, in that order.
        foreach (var window in Opened.ToArray())
        {
            window.Close();
        }

        // The popup is closed separately because a popup that never opened is not in Opened.
        PopupWindow.Close();
        _openedHandler.Dispose();
        _services.Dispose();
        Server.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private sealed class TempPaths(string directory) : IAppPaths
    {
        public string SettingsDirectory { get; } = directory;
    }
}

/// <summary>A text field of another application holding "selected words" selected; inserting types over the selection.</summary>
internal sealed class SelectionDouble : ITextSelectionService, ITextSelectionPermissionSettings, ITextSelectionSession
{
    /// <summary>
    /// Starts as the selected text. Replace and Insert overwrite the whole field, as typing over a
    /// full selection would.
    /// </summary>
    public string FieldText { get; private set; } = "selected words";
    public bool PermissionGranted { get; set; } = true;
    public string Text => "selected words";
    public DesktopPoint? PopupAnchor => null;

    /// <summary>
    /// Returns itself as the session when permission is granted. Otherwise it throws at the call
    /// instead of returning a faulted task.
    /// </summary>
    public Task<ITextSelectionSession?> CaptureAsync(CancellationToken cancellationToken = default) =>
        PermissionGranted
            ? Task.FromResult<ITextSelectionSession?>(this)
            : throw new TextSelectionPermissionRequiredException("Permission required.");

    public Task ReplaceAsync(string replacementText, CancellationToken cancellationToken = default)
    {
        FieldText = replacementText;
        return Task.CompletedTask;
    }

    public Task InsertAsync(string text, CancellationToken cancellationToken = default) => ReplaceAsync(text, cancellationToken);

    public Task CopyAsync(string text, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public bool IsPermissionGranted() => PermissionGranted;
    /// <summary>
    /// Requesting permission always grants it and returns true.
    /// </summary>
    public bool RequestPermission() => PermissionGranted = true;
    public bool OpenPermissionSettings() => true;
}

/// <summary>The OS hot key table: refuses the listed keys and fires the last registration on <see cref="PressAsync"/>.</summary>
internal sealed class HotKeyDouble : IGlobalHotKeyService
{
    /// <summary>
    /// Each entry holds the key text, the callback, and the Entry token whose disposal removes it.
    /// </summary>
    private readonly List<(string Keys, Func<CancellationToken, ValueTask> Callback, Entry Entry)> _registrations = [];

    /// <summary>
    /// Matched case-insensitively against the shortcut's key alone, without the modifiers.
    /// </summary>
    public HashSet<string> Refused { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A snapshot of the registered key texts, in registration order.
    /// </summary>
    public IReadOnlyList<string> Active => _registrations.Select(registration => registration.Keys).ToArray();

    public ValueTask<HotKeyRegistrationResult> RegisterAsync(
        KeyboardShortcut shortcut,
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        // A refused key fails before anything is recorded, so earlier registrations stay as they
        // were.
        if (Refused.Contains(shortcut.Key))
        {
            return ValueTask.FromResult(HotKeyRegistrationResult.Failure("Taken by another application."));
        }

        var entry = new Entry(this);
        // The key text is the modifiers, a plus sign and the uppercased key. For example, Alt with
        // k gives Alt+K.
        _registrations.Add(($"{shortcut.Modifiers}+{shortcut.Key.ToUpperInvariant()}", callback, entry));
        return ValueTask.FromResult(HotKeyRegistrationResult.Success(entry));
    }

    /// <summary>
    /// Calls the most recent registration. With no registration, indexing the empty list throws.
    /// </summary>
    public ValueTask PressAsync() => _registrations[^1].Callback(CancellationToken.None);

    private sealed class Entry(HotKeyDouble owner) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            // Removes entries by reference to this token, so disposing it twice, or after removal,
            // does nothing.
            owner._registrations.RemoveAll(registration => registration.Entry == this);
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Reports whatever Kind is set. Members for products, purchase, trial and subscriptions throw
/// NotSupportedException, so a workflow call to any of them fails the test.
/// </summary>
internal sealed class AccessDouble : IAppAccessService
{
    public AppAccessKind Kind { get; set; } = AppAccessKind.Trial;
    public bool CanPurchase => false;
    public bool RequiresExplicitTrialActivation => true;

    public Task<AppAccessStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new AppAccessStatus(Kind, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(7), TimeSpan.FromDays(7)));

    public Task<AppAccessStatus> RefreshStatusAsync(CancellationToken cancellationToken = default) => GetStatusAsync(cancellationToken);
    public Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AppPurchaseResult> StartTrialAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

internal sealed class DiagnosticsDouble : IAppDiagnosticsService
{
    /// <summary>
    /// Each successful action is recorded as its type and mode, in the order reported.
    /// </summary>
    public List<(RewriteActionType, ActionExecutionMode)> Successes { get; } = [];
    public bool IsEnabled => false;

    public Task RecordSuccessfulActionAsync(RewriteActionType actionType, ActionExecutionMode executionMode, CancellationToken cancellationToken = default)
    {
        Successes.Add((actionType, executionMode));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lifecycle and event hooks do nothing, while feedback and like sending throw if called.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RecordForegroundedAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RecordBackgroundedAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void CaptureUnhandledException(Exception exception) { }
    public Task<DiagnosticDeliveryResult> SendFeedbackAsync(FeedbackRequest feedback, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<DiagnosticDeliveryResult> SendAppLikeAsync(bool liked, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

/// <summary>An OpenAI-compatible server on 127.0.0.1 answering queued responses and recording request bodies.</summary>
internal sealed class LocalAiServer : IDisposable
{
    /// <summary>
    /// Answers are taken in first-in, first-out order, one per request. An empty queue answers 404
    /// with an error body.
    /// </summary>
    private readonly Queue<(int Status, string Body)> _responses = new();
    private readonly LocalHttpServer _server;

    public LocalAiServer()
    {
        _server = new LocalHttpServer(_ =>
        {
            // Respond takes the same lock, so enqueueing and dequeueing never interleave.
            lock (_responses)
            {
                return _responses.Count > 0 ? _responses.Dequeue() : (404, """{"error":{"message":"No answer queued."}}""");
            }
        });
    }

    public Uri BaseAddress => _server.BaseAddress;
    /// <summary>
    /// A new list of the recorded request bodies on each read, so Bodies[1] is the second request
    /// in the server's record.
    /// </summary>
    public List<string> Bodies => _server.Requests.Select(request => request.Body).ToList();

    public void Respond(int status, string body)
    {
        lock (_responses)
        {
            _responses.Enqueue((status, body));
        }
    }

    public void Dispose() => _server.Dispose();
}
