/*
 * Backs a settings panel where the user picks an AI provider from the injected providers, edits
 * its model, endpoint and API key, tests the configuration, and saves it. Unsaved edits for each
 * provider live in a dictionary of drafts keyed by provider id. Switching the selection stores the
 * current Model and Endpoint into the old provider's draft and loads the new one, so edits survive
 * switching. Change hooks on the editable properties clear stale test results and re-raise the
 * validation properties and command states. Saving stores the key in the secret store, copies
 * every draft into the shared settings object in place, and then calls the persistence callback.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

/// <summary>
/// Manages active provider selection and credential entry.
/// </summary>
public sealed partial class AiProviderSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Caps each configuration test at ten seconds, including the secret-store read. When this runs
    /// out, the user sees a timeout message rather than a failure message.
    /// </summary>
    private static readonly TimeSpan ConfigurationTestTimeout = TimeSpan.FromSeconds(10);

    private readonly AiProviderSettings _settings;
    private readonly ISecretStore _secretStore;
    /// <summary>
    /// Callback that writes the shared settings to storage. It is awaited after a save and after a
    /// credential deletion, once the settings object already holds the new values.
    /// </summary>
    private readonly Func<Task> _persistAsync;
    /// <summary>
    /// Maps a provider id to its tester. It is built only from providers that also implement the
    /// tester interface, so providers without one never enable the test command.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IAiProviderConfigurationTester> _configurationTesters;

    [ObservableProperty]
    private string? selectedProviderId;

    [ObservableProperty]
    private string model;

    [ObservableProperty]
    private string endpoint;

    [ObservableProperty]
    private bool hasStoredCredential;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isTestingConfiguration;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfigurationTestMessage))]
    private string? configurationTestMessage;

    /// <summary>
    /// Unsaved model and endpoint text for each provider id, compared ordinally. The constructor
    /// seeds it for every option, and it is overwritten when the selection switches and when a save
    /// succeeds.
    /// </summary>
    private readonly Dictionary<string, ProviderDraft> _providerDrafts = new(StringComparer.Ordinal);

    /// <summary>
    /// Key text typed by the user. It is cleared once stored, so an empty value at save time means
    /// the already stored key is kept.
    /// </summary>
    [ObservableProperty]
    private string apiKey = string.Empty;

    /// <summary>
    /// Model ids returned by the last catalog test. It is emptied when the endpoint or the provider
    /// changes, because the list then belongs to another server.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> availableModels = Array.Empty<string>();

    /// <summary>
    /// Initializes a new provider settings view model.
    /// </summary>
    /// <param name="settings">The AI provider settings.</param>
    /// <param name="secretStore">The secret store.</param>
    /// <param name="providers">The available AI providers.</param>
    /// <param name="persistAsync">The persistence callback.</param>
    public AiProviderSettingsViewModel(
        AiProviderSettings settings,
        ISecretStore secretStore,
        IEnumerable<IAiProvider> providers,
        Func<Task> persistAsync)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(persistAsync);

        _settings = settings;
        _secretStore = secretStore;
        _persistAsync = persistAsync;
        var providerList = providers.ToArray();
        // Keeps the first tester for each id, so duplicate registrations for one id do not make
        // ToDictionary throw.
        _configurationTesters = providerList
            .OfType<IAiProviderConfigurationTester>()
            .GroupBy(tester => tester.ProviderId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Options are deduplicated by id. "talrelix-cloud" sorts first (key 0 against 1), and the
        // rest sort by display name under the current culture, case-sensitively.
        ProviderOptions = providerList
            .Select(provider => provider.Id)
            .Distinct(StringComparer.Ordinal)
            .Select(id => new AiProviderOption(
                id,
                AiProviderDisplay.GetName(id),
                string.Equals(id, "talrelix-cloud", StringComparison.Ordinal)))
            .OrderBy(option => string.Equals(option.Id, "talrelix-cloud", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(option => option.DisplayName, StringComparer.Create(ApplicationCulture.Current, false))
            .ToArray();
        // Assigns the backing field rather than the property, so the selection hook does not run
        // before the drafts and commands exist. A persisted id that no provider offers becomes
        // null.
        selectedProviderId = ProviderOptions.Any(option => string.Equals(option.Id, settings.ProviderId, StringComparison.Ordinal))
            ? settings.ProviderId
            : null;
        foreach (var option in ProviderOptions)
        {
            // Each draft takes the top-level settings for the persisted provider and that
            // provider's saved configuration for the others. See CreateProviderDraft.
            _providerDrafts[option.Id] = CreateProviderDraft(settings, option.Id);
        }

        // With a null selection this yields the fallback draft: an empty model and the local
        // default endpoint. The fields are set directly because the change hooks would touch
        // commands that are not created yet.
        var initialDraft = GetProviderDraft(selectedProviderId);
        model = initialDraft.Model;
        endpoint = initialDraft.Endpoint;
        // CanSave and CanTestConfiguration are re-queried only when NotifyValidationStateChanged
        // raises NotifyCanExecuteChanged. The delete command has no predicate and relies on its
        // own IsBusy check.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave);
        TestConfigurationCommand = new AsyncRelayCommand(TestConfigurationAsync, () => CanTestConfiguration);
        DeleteCredentialCommand = new AsyncRelayCommand(DeleteCredentialAsync);
    }

    /// <summary>
    /// Gets the available provider options.
    /// </summary>
    public IReadOnlyList<AiProviderOption> ProviderOptions { get; }

    /// <summary>
    /// Gets or sets the selected provider option.
    /// </summary>
    public AiProviderOption? SelectedProviderOption
    {
        // Derived from SelectedProviderId, so assigning null clears the selection. The selection
        // hook raises the change notice for this property.
        get => ProviderOptions.FirstOrDefault(option => string.Equals(option.Id, SelectedProviderId, StringComparison.Ordinal));
        set => SelectedProviderId = value?.Id;
    }
    /// <summary>
    /// Gets a value indicating whether the selected provider uses a model identifier.
    /// </summary>
    public bool UsesModel => !string.Equals(SelectedProviderId, "apple-intelligence", StringComparison.Ordinal) &&
                             !string.Equals(SelectedProviderId, "talrelix-cloud", StringComparison.Ordinal);

    /// <summary>
    /// Gets a value indicating whether the selected provider uses an endpoint URL.
    /// </summary>
    public bool UsesEndpoint => string.Equals(SelectedProviderId, "lm-studio", StringComparison.Ordinal);

    /// <summary>
    /// Gets a value indicating whether the selected provider uses an API key.
    /// </summary>
    public bool UsesApiKey => string.Equals(SelectedProviderId, "openai", StringComparison.Ordinal);

    /// <summary>
    /// Gets a value indicating whether the selected provider exposes an installed-model catalog.
    /// </summary>
    public bool UsesModelCatalog => UsesEndpoint;

    /// <summary>
    /// Gets the localized model field placeholder for the selected provider.
    /// </summary>
    public string ModelPlaceholder => UsesEndpoint ? "openai/gpt-oss-20b" : "gpt-5.6-luna";
    /// <summary>
    /// Gets provider-specific guidance for the selected provider.
    /// </summary>
    public string ProviderInformation => SelectedProviderId switch
    {
        "apple-intelligence" => AppLocalizer.Get("Provider_AppleRequirement"),
        "lm-studio" => AppLocalizer.Get("Provider_LmStudioServerLocation"),
        "openai" when OperatingSystem.IsMacOS() => AppLocalizer.Get("Provider_OpenAiKeychainStorage"),
        "openai" when OperatingSystem.IsWindows() => AppLocalizer.Get("Provider_OpenAiWindowsCredentialStorage"),
        "openai" => AppLocalizer.Get("Provider_OpenAiSystemCredentialStorage"),
        "talrelix-cloud" => AppLocalizer.Get("Provider_TalrelixCloudIncluded"),
        _ => string.Empty
    };

    /// <summary>
    /// Gets a value indicating whether provider information is available.
    /// </summary>
    public bool HasProviderInformation => !string.IsNullOrWhiteSpace(ProviderInformation);
    /// <summary>
    /// Both are raised through NotifyPropertyChangedFor on their source fields.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasConfigurationTestMessage => !string.IsNullOrWhiteSpace(ConfigurationTestMessage);

    /// <summary>
    /// Gets a value indicating whether the selected provider can verify its configuration.
    /// </summary>
    public bool SupportsConfigurationTest => SelectedProviderId != null && _configurationTesters.ContainsKey(SelectedProviderId);

    /// <summary>
    /// Gets a value indicating whether the refresh command for model detection is attached to the model field.
    /// </summary>
    public bool ShowsInlineModelRefresh => SupportsConfigurationTest && UsesModelCatalog;

    /// <summary>
    /// Gets a value indicating whether the generic connection test appears at the bottom of the panel.
    /// </summary>
    public bool ShowsBottomConnectionTest => SupportsConfigurationTest && !UsesModelCatalog;

    /// <summary>
    /// Gets a value indicating whether the model field is not ready to save.
    /// </summary>
    public bool IsModelInvalid => UsesModel && string.IsNullOrWhiteSpace(Model) && (!UsesEndpoint || AvailableModels.Count > 1);

    /// <summary>
    /// Gets a value indicating whether the endpoint field is not ready to save.
    /// </summary>
    public bool IsEndpointInvalid => UsesEndpoint && !TryGetConfiguredEndpoint(out _);

    /// <summary>
    /// Gets a value indicating whether the credential field is not ready to save.
    /// </summary>
    public bool IsApiKeyInvalid => UsesApiKey && !HasStoredCredential && string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>
    /// Gets a value indicating whether the active analysis configuration can be saved.
    /// </summary>
    public bool CanSave =>
        !IsBusy &&
        !IsTestingConfiguration &&
        !string.IsNullOrWhiteSpace(SelectedProviderId) &&
        !IsModelInvalid &&
        !IsEndpointInvalid &&
        !IsApiKeyInvalid;

    /// <summary>
    /// Gets a value indicating whether the current configuration can be tested.
    /// </summary>
    public bool CanTestConfiguration =>
        SupportsConfigurationTest &&
        !IsBusy &&
        !IsTestingConfiguration &&
        (UsesModelCatalog || !IsModelInvalid) &&
        !IsEndpointInvalid &&
        !IsApiKeyInvalid;

    /// <summary>
    /// SaveCommand and TestConfigurationCommand follow CanSave and CanTestConfiguration.
    /// DeleteCredentialCommand can always execute.
    /// </summary>
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand TestConfigurationCommand { get; }
    public IAsyncRelayCommand DeleteCredentialCommand { get; }
    /// <summary>
    /// Applies the persisted provider selection and updates the status message.
    /// </summary>
    /// <param name="providerId">The persisted provider identifier.</param>
    /// <param name="wasExplicitlySelected">A value indicating whether the provider was explicitly saved.</param>
    public void ApplyPersistedSelection(string? providerId, bool wasExplicitlySelected)
    {
        // Updates the shared settings object without persisting it. An id that is not among the
        // options leaves nothing selected.
        _settings.ProviderId = providerId;
        _settings.WasExplicitlySelected = wasExplicitlySelected;
        SelectedProviderId = ProviderOptions.Any(option => string.Equals(option.Id, providerId, StringComparison.Ordinal))
            ? providerId
            : null;
        // Called explicitly because assigning an unchanged SelectedProviderId raises no hook, yet
        // the persisted id may have changed and that alters the unsaved-changes check.
        UpdateStatusForSelectedProvider();
    }

    public Task InitializeAsync()
    {
        // A stored flag wins. When the flag is null, a non-blank secret reference counts as a
        // stored key, and the result is written back so later loads read the flag.
        HasStoredCredential = _settings.HasStoredCredential ?? !string.IsNullOrWhiteSpace(_settings.SecretReference);
        _settings.HasStoredCredential = HasStoredCredential;
        UpdateStatusForSelectedProvider();
        // No asynchronous work is done; the task is already complete.
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        // Prevents a second save or a delete from running while one is in progress.
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedProviderId))
        {
            StatusMessage = AppLocalizer.Get("Provider_SelectProvider");
            return;
        }

        // Skips providers with an endpoint. For those, a blank model is acceptable while the
        // catalog holds zero or one models, and it is saved as null.
        if (UsesModel && !UsesEndpoint && string.IsNullOrWhiteSpace(Model))
        {
            StatusMessage = AppLocalizer.Get("Provider_EnterModel");
            return;
        }

        Uri? configuredEndpoint = null;

        // The parsed Uri is kept, so the draft and the settings receive its normalized string form
        // rather than the raw text.
        if (UsesEndpoint && !TryGetConfiguredEndpoint(out configuredEndpoint))
        {
            StatusMessage = AppLocalizer.Get("Provider_EnterEndpoint");
            return;
        }

        // Raising IsBusy disables both guarded commands through NotifyValidationStateChanged.
        IsBusy = true;

        try
        {
            if (UsesApiKey)
            {
                // The reference has the form "<providerId>/api-key", for example "openai/api-key".
                var secretReference = GetSecretReference(SelectedProviderId);

                if (!string.IsNullOrWhiteSpace(ApiKey))
                {
                    // The key is stored trimmed, and the field is cleared afterwards so the plain
                    // text does not stay in the view model.
                    await _secretStore.SetAsync(secretReference, ApiKey.Trim()).ConfigureAwait(true);
                    ApiKey = string.Empty;
                    HasStoredCredential = true;
                    _settings.HasStoredCredential = true;
                }
                else if (!HasStoredCredential)
                {
                    // This return sits inside try, so finally still resets IsBusy.
                    StatusMessage = AppLocalizer.Get("Provider_EnterKey");
                    return;
                }

                _settings.SecretReference = secretReference;
            }
            // The trimmed model, or null when the provider takes no model or the field is blank.
            var configuredModel = UsesModel && !string.IsNullOrWhiteSpace(Model) ? Model.Trim() : null;
            // The draft is updated first, so SaveProviderConfigurations writes the normalized
            // active values along with the other drafts. If no endpoint was parsed, the typed
            // Endpoint text is kept.
            _providerDrafts[SelectedProviderId] = new ProviderDraft(
                configuredModel ?? string.Empty,
                configuredEndpoint?.ToString() ?? Endpoint);
            SaveProviderConfigurations(SelectedProviderId, configuredModel, configuredEndpoint);
            _settings.WasExplicitlySelected = true;
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow raise their events there.
            await _persistAsync().ConfigureAwait(true);
            StatusMessage = AppLocalizer.Format(
                "Provider_ActiveSaved",
                AiProviderDisplay.GetName(SelectedProviderId));
        }
        catch (Exception exception)
        {
            // A failure in the secret store or in persistence ends up here as a status message.
            // In-memory settings changed before the failure stay changed.
            StatusMessage = AppLocalizer.Format("Provider_SaveFailed", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task TestConfigurationAsync()
    {
        // Rechecks the gate because the method can run outside the command. It also captures the
        // provider id so that a selection change during the awaits can be detected.
        if (!CanTestConfiguration ||
            SelectedProviderId is not { } providerId ||
            !_configurationTesters.TryGetValue(providerId, out var tester))
        {
            return;
        }

        // Derived from the captured id rather than from UsesApiKey, so these stay fixed even if
        // the selection changes mid-test.
        var usesApiKey = string.Equals(providerId, "openai", StringComparison.Ordinal);
        var usesModelCatalog = string.Equals(providerId, "lm-studio", StringComparison.Ordinal);
        IsTestingConfiguration = true;
        ConfigurationTestMessage = AppLocalizer.Get("Provider_TestingConnection");
        if (usesModelCatalog)
        {
            // Clears the previous catalog before the request so models from an earlier server are
            // not shown.
            AvailableModels = [];
        }

        // One token covers both the secret read and the provider test, and it is disposed when the
        // method exits.
        using var timeout = new CancellationTokenSource(ConfigurationTestTimeout);

        try
        {
            var apiKey = NormalizeOptionalText(ApiKey);
            // A typed key wins over a stored one. The store is read only when the field is blank
            // and a stored key is flagged.
            if (usesApiKey && apiKey == null && HasStoredCredential)
            {
                // Prefers the saved reference and falls back to the "<providerId>/api-key" form.
                var secretReference = _settings.SecretReference ?? GetSecretReference(providerId);
                apiKey = await _secretStore
                    .GetAsync(secretReference, timeout.Token)
                    .ConfigureAwait(true);
            }

            // These throws are caught below and shown as the test-failed message.
            if (usesApiKey && string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException(AppLocalizer.Format("Provider_CredentialMissing", "OpenAI"));
            }

            Uri? configuredEndpoint = null;

            if (usesModelCatalog && !TryGetConfiguredEndpoint(out configuredEndpoint))
            {
                throw new InvalidOperationException(AppLocalizer.Get("Provider_EnterEndpoint"));
            }

            // A blank model is sent as null.
            var result = await tester.TestConfigurationAsync(
                new AiProviderConfigurationTestRequest(NormalizeOptionalText(Model), configuredEndpoint, apiKey),
                timeout.Token).ConfigureAwait(true);

            // If the selection changed during the await, the result belongs to another provider
            // and is dropped. The finally block still clears the testing flag.
            if (!string.Equals(providerId, SelectedProviderId, StringComparison.Ordinal))
            {
                return;
            }

            if (usesModelCatalog)
            {
                // Drops blank ids, trims, deduplicates and sorts ordinally. For example, [" b",
                // "a", "b", ""] becomes ["a", "b"].
                AvailableModels = result.AvailableModels
                    .Where(modelId => !string.IsNullOrWhiteSpace(modelId))
                    .Select(modelId => modelId.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToArray();

                if (AvailableModels.Count == 0)
                {
                    ConfigurationTestMessage = AppLocalizer.Get("Provider_LmStudioNoModel");
                    return;
                }

                if (AvailableModels.Count == 1)
                {
                    // A single model fills Model automatically. Setting Model runs its hook, which
                    // clears the test message, so the message is set only after this assignment.
                    Model = AvailableModels[0];
                    ConfigurationTestMessage = AppLocalizer.Format("Provider_ModelDetected", Model);
                    return;
                }

                // With several models the user must pick one. IsModelInvalid stays true while
                // Model is blank and the count exceeds one.
                ConfigurationTestMessage = AppLocalizer.Format("Provider_ModelsAvailable", AvailableModels.Count);
                return;
            }

            ConfigurationTestMessage = AppLocalizer.Get("Provider_OpenAiConnectionSucceeded");
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            ConfigurationTestMessage = AppLocalizer.Get("Provider_TestTimedOut");
        }
        catch (Exception exception)
        {
            ConfigurationTestMessage = AppLocalizer.Format("Provider_ConfigurationTestFailed", exception.Message);
        }
        finally
        {
            // Clearing the flag re-enables the commands through its change hook.
            IsTestingConfiguration = false;
        }
    }

    private async Task DeleteCredentialAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // Deletes under the saved reference, or under the derived one if none is saved.
            // SecretReference itself is left as it was.
            var secretReference = _settings.SecretReference ?? GetSecretReference(SelectedProviderId);
            await _secretStore.DeleteAsync(secretReference).ConfigureAwait(true);
            ApiKey = string.Empty;
            HasStoredCredential = false;
            _settings.HasStoredCredential = false;
            // Persists the cleared HasStoredCredential flag.
            await _persistAsync().ConfigureAwait(true);
            StatusMessage = AppLocalizer.Get("Provider_KeyRemoved");
        }
        catch (Exception exception)
        {
            StatusMessage = AppLocalizer.Format("Provider_KeyRemoveFailed", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string GetSecretReference(string? providerId)
    {
        // A null id yields "openai/api-key".
        return (providerId ?? "openai") + "/api-key";
    }

    private ProviderDraft GetProviderDraft(string? providerId)
    {
        // The hard-coded fallback applies only to ids without a draft, including null. Only
        // "openai" gets a default model.
        if (providerId != null && _providerDrafts.TryGetValue(providerId, out var draft))
        {
            return draft;
        }

        return providerId switch
        {
            "lm-studio" => new ProviderDraft(string.Empty, "http://localhost:1234/v1/"),
            "openai" => new ProviderDraft("gpt-5.6-luna", "http://localhost:1234/v1/"),
            _ => new ProviderDraft(string.Empty, "http://localhost:1234/v1/")
        };
    }

    private void SaveProviderConfigurations(string activeProviderId, string? activeModel, Uri? activeEndpoint)
    {
        // Rewrites every draft. "apple-intelligence" never keeps a model, and only "lm-studio"
        // keeps an endpoint, and only when its text parses as an absolute http or https Uri;
        // otherwise the endpoint is null.
        _settings.Configurations ??= new Dictionary<string, AiProviderConfiguration>(StringComparer.Ordinal);

        foreach (var (id, draft) in _providerDrafts)
        {
            var model = string.Equals(id, "apple-intelligence", StringComparison.Ordinal)
                ? null
                : NormalizeOptionalText(draft.Model);
            Uri? endpoint = null;

            if (string.Equals(id, "lm-studio", StringComparison.Ordinal) &&
                Uri.TryCreate(draft.Endpoint.Trim(), UriKind.Absolute, out var parsedEndpoint) &&
                (parsedEndpoint.Scheme == Uri.UriSchemeHttp || parsedEndpoint.Scheme == Uri.UriSchemeHttps))
            {
                endpoint = parsedEndpoint;
            }

            _settings.Configurations[id] = new AiProviderConfiguration
            {
                Model = model,
                Endpoint = endpoint
            };
        }

        // The active provider's values then overwrite its entry from the loop and the top-level
        // settings fields.
        _settings.ProviderId = activeProviderId;
        _settings.Model = activeModel;
        _settings.Endpoint = activeEndpoint;
        _settings.Configurations[activeProviderId] = new AiProviderConfiguration
        {
            Model = activeModel,
            Endpoint = activeEndpoint
        };
    }

    private static ProviderDraft CreateProviderDraft(AiProviderSettings settings, string providerId)
    {
        AiProviderConfiguration? configuration = null;
        // A null Configurations dictionary leaves configuration null.
        settings.Configurations?.TryGetValue(providerId, out configuration);
        // For the persisted provider, the top-level Model and Endpoint take precedence over its
        // configuration entry.
        var isActiveProvider = string.Equals(settings.ProviderId, providerId, StringComparison.Ordinal);
        var model = isActiveProvider ? settings.Model : configuration?.Model;
        var endpoint = isActiveProvider ? settings.Endpoint : configuration?.Endpoint;

        // Missing values fall back to the default model for "openai", an empty model otherwise,
        // and the local default endpoint.
        return new ProviderDraft(
            model ?? (string.Equals(providerId, "openai", StringComparison.Ordinal)
                ? "gpt-5.6-luna"
                : string.Empty),
            endpoint?.ToString() ?? "http://localhost:1234/v1/");
    }

    private static string? NormalizeOptionalText(string? value)
    {
        // Whitespace-only text becomes null. For example, "  " gives null and " x " gives "x".
        var text = value?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private void UpdateStatusForSelectedProvider()
    {
        if (string.IsNullOrWhiteSpace(SelectedProviderId))
        {
            StatusMessage = AppLocalizer.Get("Provider_SelectProvider");
            return;
        }

        // A selection that differs from the persisted id counts as unsaved.
        if (!string.Equals(SelectedProviderId, _settings.ProviderId, StringComparison.Ordinal))
        {
            StatusMessage = AppLocalizer.Get("Provider_UnsavedChanges");
            return;
        }

        // A key provider shows a message only when a key is stored; otherwise the status is null
        // and hidden. Other providers show an active message.
        StatusMessage = UsesApiKey
            ? HasStoredCredential
                ? AppLocalizer.Get("Provider_KeyStored")
                : null
            : AppLocalizer.Format("Provider_Active", AiProviderDisplay.GetName(SelectedProviderId));
    }

    private bool TryGetConfiguredEndpoint([NotNullWhen(true)] out Uri? configuredEndpoint)
    {
        configuredEndpoint = null;
        return Uri.TryCreate(Endpoint.Trim(), UriKind.Absolute, out configuredEndpoint) &&
               (configuredEndpoint.Scheme == Uri.UriSchemeHttp || configuredEndpoint.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// The validation properties depend on several inputs, so all of them are re-raised after any
    /// input change, and the commands re-query their predicates.
    /// </summary>
    private void NotifyValidationStateChanged()
    {
        OnPropertyChanged(nameof(IsModelInvalid));
        OnPropertyChanged(nameof(IsEndpointInvalid));
        OnPropertyChanged(nameof(IsApiKeyInvalid));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanTestConfiguration));
        SaveCommand.NotifyCanExecuteChanged();
        TestConfigurationCommand.NotifyCanExecuteChanged();
    }

    private void ClearConfigurationTestResult(bool clearModels)
    {
        ConfigurationTestMessage = null;

        // Raises the change only when models are present, which avoids a needless validation pass.
        if (clearModels && AvailableModels.Count > 0)
        {
            AvailableModels = [];
        }
    }

    /// <summary>
    /// The hook runs after the field changes. Model and Endpoint still show the old provider's
    /// values here, so they are saved into the old provider's draft.
    /// </summary>
    partial void OnSelectedProviderIdChanged(string? oldValue, string? newValue)
    {
        if (oldValue != null)
        {
            _providerDrafts[oldValue] = new ProviderDraft(Model, Endpoint);
        }

        var draft = GetProviderDraft(newValue);
        // These assignments run their own hooks, which clear the test message and refresh
        // validation.
        Model = draft.Model;
        Endpoint = draft.Endpoint;
        OnPropertyChanged(nameof(SelectedProviderOption));
        OnPropertyChanged(nameof(UsesModel));
        OnPropertyChanged(nameof(UsesEndpoint));
        OnPropertyChanged(nameof(UsesApiKey));
        OnPropertyChanged(nameof(UsesModelCatalog));
        OnPropertyChanged(nameof(ModelPlaceholder));
        OnPropertyChanged(nameof(ProviderInformation));
        OnPropertyChanged(nameof(HasProviderInformation));
        OnPropertyChanged(nameof(SupportsConfigurationTest));
        OnPropertyChanged(nameof(ShowsInlineModelRefresh));
        OnPropertyChanged(nameof(ShowsBottomConnectionTest));
        // The catalog belonged to the previous provider.
        ClearConfigurationTestResult(clearModels: true);
        NotifyValidationStateChanged();
        UpdateStatusForSelectedProvider();
    }

    partial void OnModelChanged(string value)
    {
        // Keeps the catalog so the user can pick another model from the same list.
        ClearConfigurationTestResult(clearModels: false);
        NotifyValidationStateChanged();
    }

    partial void OnEndpointChanged(string value)
    {
        // A new endpoint means a different server, so its catalog is no longer valid.
        ClearConfigurationTestResult(clearModels: true);
        NotifyValidationStateChanged();
    }

    partial void OnApiKeyChanged(string value)
    {
        ClearConfigurationTestResult(clearModels: false);
        NotifyValidationStateChanged();
    }

    partial void OnHasStoredCredentialChanged(bool value)
    {
        // A stored key changes IsApiKeyInvalid, so validation is refreshed.
        ClearConfigurationTestResult(clearModels: false);
        NotifyValidationStateChanged();
    }

    /// <summary>
    /// The busy and testing flags feed CanSave and CanTestConfiguration.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyValidationStateChanged();

    partial void OnIsTestingConfigurationChanged(bool value) => NotifyValidationStateChanged();

    /// <summary>
    /// The model count feeds IsModelInvalid for providers with an endpoint.
    /// </summary>
    partial void OnAvailableModelsChanged(IReadOnlyList<string> value) => NotifyValidationStateChanged();

    /// <summary>
    /// Holds the field text for one provider. The endpoint stays a string so that invalid input
    /// survives a switch away and back.
    /// </summary>
    private sealed record ProviderDraft(string Model, string Endpoint);
}
