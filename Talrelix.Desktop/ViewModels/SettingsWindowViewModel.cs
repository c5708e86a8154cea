/*
 * Loads the stored settings when constructed, builds one editor view model per settings area, and
 * groups them into four navigation sections for the settings window. Every editor gets
 * PersistAsync as its save callback, so each change saves the whole settings instance kept in
 * _settings, and a failed save becomes StatusMessage instead of an exception. Changing the
 * language saves, applies the language and rebuilds every section from the same settings so the
 * localized titles are refreshed, while _requestedSectionId keeps the user on the same page.
 * Provider ids reported by the store's SettingsChanged event are compared with the loaded settings
 * and, when they differ, posted to the UI thread. After loading, access status is refreshed to set
 * the About supporter flag and initialize the license page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

/// <summary>
/// Loads the settings and builds the sections of the settings window, saving every change they make.
/// </summary>
public sealed partial class SettingsWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Ids used as NavigationSection.Id and as SelectSection arguments; lookups compare them with
    /// ordinal string equality.
    /// </summary>
    public const string SettingsSectionId = "Settings";
    public const string ActionsSectionId = "Actions";
    public const string LicenseSectionId = "License";
    public const string AboutSectionId = "About";

    /// <summary>
    /// Path geometry strings for the navigation icons, passed unchanged into each
    /// NavigationSection.
    /// </summary>
    private const string SettingsIconPath = "M12,8 A4,4 0 1 1 12,16 A4,4 0 1 1 12,8 Z M12,2 L12,5 M12,19 L12,22 M2,12 L5,12 M19,12 L22,12 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9";
    private const string ActionsIconPath = "M8,6 L21,6 M8,12 L21,12 M8,18 L21,18 M3,6 L4,6 M3,12 L4,12 M3,18 L4,18";
    private const string LicenseIconPath = "M15,7 A4,4 0 1 1 15,15 A4,4 0 1 1 15,7 Z M11.5,13 L3,21.5 M6,18.5 L8.5,21 M8,16.5 L10,18.5";
    private const string AboutIconPath = "M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,11 L12,17 M12,7 L12,7.5";

    private readonly IServiceProvider _services;
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// Settings instance returned by the store and handed to BuildSections; PersistAsync saves this
    /// instance and does nothing while it is still null, which lasts until LoadAsync gets a result.
    /// </summary>
    private RewriteSettings? _settings;
    private AiProviderSettingsViewModel? _aiProvider;
    private ActionsSettingsViewModel? _actions;
    private AboutSettingsViewModel? _about;
    /// <summary>
    /// Section to show, kept even before any sections exist so that a request made during loading
    /// is applied when BuildSections runs; OnSelectedSectionChanged keeps it in step with user
    /// navigation so a rebuild returns to the same page.
    /// </summary>
    private string _requestedSectionId = SettingsSectionId;
    /// <summary>
    /// Last known supporter state, passed to each newly built AboutSettingsViewModel; it is still
    /// false on the first build because LoadAsync refreshes access only after building.
    /// </summary>
    private bool _isSupporter;

    /// <summary>
    /// Replacing the list also raises a change for IsReady, which depends on Sections.Count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private IReadOnlyList<NavigationSection> sections = [];

    [ObservableProperty]
    private NavigationSection? selectedSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? statusMessage;

    [ObservableProperty]
    private GeneralSettingsViewModel? general;

    [ObservableProperty]
    private KeyboardShortcutSettingsViewModel? shortcut;

    /// <summary>
    /// Required services are resolved here, so a missing registration throws from the constructor;
    /// the handler is subscribed before the load starts, and the load runs without being awaited,
    /// its failures caught inside LoadAsync and RefreshAccessAsync.
    /// </summary>
    public SettingsWindowViewModel(IServiceProvider services)
    {
        _services = services;
        _settingsStore = services.GetRequiredService<ISettingsStore>();
        AppUpdate = services.GetRequiredService<AppUpdateCoordinator>();
        License = services.GetRequiredService<LicenseSettingsViewModel>();
        _settingsStore.SettingsChanged += OnSettingsChanged;
        _ = LoadAsync();
    }

    public AppUpdateCoordinator AppUpdate { get; }
    public LicenseSettingsViewModel License { get; }
    public bool IsReady => !IsLoading && Sections.Count > 0;
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public async Task LoadAsync()
    {
        // Keeps IsReady false until the finally block clears it.
        IsLoading = true;
        StatusMessage = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes that
            // follow are raised there rather than on a pool thread.
            _settings = await _settingsStore.LoadAsync().ConfigureAwait(true);
            BuildSections(_settings);
            // BuildSections has just assigned General and _aiProvider, hence the null-forgiving
            // operators; general settings are initialized before the AI provider.
            await General!.InitializeAsync().ConfigureAwait(true);
            await _aiProvider!.InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // A failure in loading, building or either initialization lands here; sections built
            // before the failure stay in place.
            StatusMessage = AppLocalizer.Format("Settings_LoadFailed", exception.Message);
        }
        finally
        {
            IsLoading = false;
        }

        // Runs after the finally block, so access is refreshed even when loading failed.
        await RefreshAccessAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The id is stored first so a later rebuild can honour it; when no section has that id yet,
    /// the current selection is kept.
    /// </summary>
    public void SelectSection(string sectionId)
    {
        _requestedSectionId = sectionId;
        SelectedSection = Sections.FirstOrDefault(section => section.Id == sectionId) ?? SelectedSection;
    }

    /// <summary>
    /// Any failure, including a missing access service, is only traced, leaving the previous
    /// supporter flag and license state as they were.
    /// </summary>
    public async Task RefreshAccessAsync()
    {
        try
        {
            var status = await _services.GetRequiredService<IAppAccessService>().GetStatusAsync().ConfigureAwait(true);
            // Only PurchasedSupporter sets the flag; every other access kind clears it.
            _isSupporter = status.Kind == AppAccessKind.PurchasedSupporter;
            if (_about is not null)
            {
                _about.IsSupporter = _isSupporter;
            }

            await License.InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Talrelix access could not be refreshed: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Joins the localized app name, the localized Actions title and the local date in
    /// year-month-day form, separated by spaces, with no file extension.
    /// </summary>
    public string GetDefaultExportFileName() =>
        $"{AppLocalizer.Get("Common_AppName")} {AppLocalizer.Get("Navigation_Actions")} {DateTime.Now:yyyy-MM-dd}";

    /// <summary>
    /// Does nothing until sections are built; export errors go to the actions view model for
    /// display instead of reaching the caller.
    /// </summary>
    public async Task ExportActionsToFileAsync(Stream destination)
    {
        if (_actions is null)
        {
            return;
        }

        try
        {
            await _actions.ExportAsync(destination).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _actions.ReportExportFailure(exception);
        }
    }

    /// <summary>
    /// Same pattern as export: no-op before loading, and import errors are reported through the
    /// actions view model.
    /// </summary>
    public async Task ImportActionsAsync(Stream source)
    {
        if (_actions is null)
        {
            return;
        }

        try
        {
            await _actions.ImportAsync(source).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _actions.ReportImportFailure(exception);
        }
    }

    /// <summary>
    /// Creates new editor instances on every call, replacing the previous ones; general settings
    /// also get ApplyLanguageAsync, which calls back into this method.
    /// </summary>
    private void BuildSections(RewriteSettings settings)
    {
        var general = new GeneralSettingsViewModel(
            settings.General,
            _services.GetRequiredService<IThemeService>(),
            _services.GetRequiredService<ILaunchAtLoginService>(),
            PersistAsync,
            ApplyLanguageAsync);
        _aiProvider = new AiProviderSettingsViewModel(
            settings.AiProvider,
            _services.GetRequiredService<ISecretStore>(),
            _services.GetServices<IAiProvider>(),
            PersistAsync);
        // Besides the stored shortcut, the editor gets the keyboard shortcut part of a freshly
        // created default settings object.
        var shortcut = new KeyboardShortcutSettingsViewModel(
            settings.KeyboardShortcut,
            _services.GetRequiredService<ISettingsDefaults>().Create().KeyboardShortcut,
            _services.GetRequiredService<IKeyboardShortcutDisplayService>(),
            _services.GetRequiredService<IGlobalHotKeyCoordinator>(),
            PersistAsync);
        _actions = new ActionsSettingsViewModel(settings, _services.GetRequiredService<IWindowManager>(), PersistAsync);
        // Services fetched with GetService are optional and may be null; the supporter flag is the
        // one last set by RefreshAccessAsync.
        _about = new AboutSettingsViewModel(
            _services.GetService<IAppDiagnosticsService>(),
            _services.GetRequiredService<IStoreReviewService>(),
            _services.GetRequiredService<IWindowManager>(),
            _services.GetService<IDebugCrashService>(),
            _isSupporter,
            applicationVersionProvider: _services.GetService<IApplicationVersionProvider>(),
            debugAppUpdateService: _services.GetService<IDebugAppUpdateService>(),
            selfUpdateService: _services.GetService<ISelfUpdateService>());

        // Assigned before Sections so the new editors are in place when the section list changes.
        General = general;
        Shortcut = shortcut;
        Sections =
        [
            new NavigationSection(SettingsSectionId, AppLocalizer.Get("Settings_Title"), SettingsIconPath,
                new SettingsOverviewViewModel(general, _aiProvider, shortcut)),
            new NavigationSection(ActionsSectionId, AppLocalizer.Get("Navigation_Actions"), ActionsIconPath, _actions),
            new NavigationSection(LicenseSectionId, AppLocalizer.Get("Navigation_License"), LicenseIconPath, License),
            new NavigationSection(AboutSectionId, AppLocalizer.Get("Navigation_About"), AboutIconPath, _about)
        ];
        // Restores the requested section, falling back to the first of the four entries when no id
        // matches, so a selection always exists after a build.
        SelectedSection = Sections.FirstOrDefault(section => section.Id == _requestedSectionId) ?? Sections[0];
    }

    /// <summary>
    /// Saves the whole settings object; errors become StatusMessage, so callers awaiting this never
    /// see a save exception.
    /// </summary>
    private async Task PersistAsync()
    {
        if (_settings is null)
        {
            return;
        }

        try
        {
            await _settingsStore.SaveAsync(_settings).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = AppLocalizer.Format("Settings_SaveFailed", exception.Message);
        }
    }

    private async Task ApplyLanguageAsync(LanguagePreference preference)
    {
        // The preference is saved before the language is applied, and applying it comes before the
        // rebuild so AppLocalizer returns the new section titles.
        await PersistAsync().ConfigureAwait(true);
        _services.GetRequiredService<IApplicationLanguageService>().Apply(preference);
        if (_settings is not null)
        {
            // Rebuild and re-initialization mirror LoadAsync, but access is not refreshed;
            // _isSupporter carries over into the new About view model.
            BuildSections(_settings);
            await General!.InitializeAsync().ConfigureAwait(true);
            await _aiProvider!.InitializeAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Ignores events without a provider id or with the same id as the loaded settings; for loaded
    /// "a", an event with "b" is posted and one with "a" is dropped. While _settings is null the
    /// comparison is against null, so any id is posted.
    /// </summary>
    private void OnSettingsChanged(object? sender, RewriteSettings settings)
    {
        if (settings.AiProvider.ProviderId is not { } providerId
            || string.Equals(providerId, _settings?.AiProvider.ProviderId, StringComparison.Ordinal))
        {
            return;
        }

        var eventArgs = new AiProviderSelectionChangedEventArgs(providerId, settings.AiProvider.WasExplicitlySelected);
        Dispatcher.UIThread.Post(() => OnAiProviderSelectionChanged(eventArgs));
    }

    private void OnAiProviderSelectionChanged(AiProviderSelectionChangedEventArgs eventArgs) =>
        _aiProvider?.ApplyPersistedSelection(eventArgs.ProviderId, eventArgs.WasExplicitlySelected);

    /// <summary>
    /// A null selection leaves the last requested id untouched.
    /// </summary>
    partial void OnSelectedSectionChanged(NavigationSection? value)
    {
        if (value is not null)
        {
            _requestedSectionId = value.Id;
        }
    }
}
