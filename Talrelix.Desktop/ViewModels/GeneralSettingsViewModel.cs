/*
 * Backs the general settings page: theme, accent color, language and launch at login. Each
 * preference property mirrors a field of the shared GeneralSettings object, and a change writes it
 * back there and applies it through the theme service or the language callback. Theme and accent
 * changes also start the persistence callback without awaiting it. Launch-at-login state is loaded
 * from the service only in InitializeAsync. The toggle's change handler ignores changes made
 * before initialization and while service results are being written back, so only user toggles
 * reach the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class GeneralSettingsViewModel : ViewModelBase
{
    private readonly GeneralSettings _settings;
    private readonly IThemeService _themeService;
    private readonly ILaunchAtLoginService _launchAtLoginService;
    private readonly Func<Task> _persistAsync;
    private readonly Func<LanguagePreference, Task> _applyLanguageAsync;
    /// <summary>
    /// Set once InitializeAsync gets past the availability check; until then
    /// OnIsLaunchAtLoginEnabledChanged does nothing.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// True only while ApplyLaunchAtLoginStatus writes service results into bound properties, so
    /// those writes are not sent back to the service as user changes.
    /// </summary>
    private bool _isUpdatingLaunchAtLogin;

    /// <summary>
    /// Names are looked up once, when this instance is built, in whatever language AppLocalizer has
    /// at that moment.
    /// </summary>
    public IReadOnlyList<ThemePreferenceOption> ThemeOptions { get; } =
    [
        new(ThemePreference.System, AppLocalizer.Get("Theme_System")),
        new(ThemePreference.Light, AppLocalizer.Get("Theme_Light")),
        new(ThemePreference.Dark, AppLocalizer.Get("Theme_Dark"))
    ];

    /// <summary>
    /// One option per catalog palette; the localization key comes from the enum name, so preference
    /// X looks up "AccentColor_X", and the preview brush uses the palette's primary color.
    /// </summary>
    public IReadOnlyList<AccentColorPreferenceOption> AccentColorOptions { get; } =
        AccentColorPaletteCatalog.All
            .Select(palette => new AccentColorPreferenceOption(
                palette.Preference,
                AppLocalizer.Get($"AccentColor_{palette.Preference}"),
                new SolidColorBrush(palette.Primary)))
            .ToArray();

    /// <summary>
    /// Each language is shown under its own name; only the System entry goes through localization.
    /// </summary>
    public IReadOnlyList<LanguagePreferenceOption> LanguageOptions { get; } =
    [
        new(LanguagePreference.System, AppLocalizer.Get("Language_System")),
        new(LanguagePreference.English, "English"),
        new(LanguagePreference.French, "Français"),
        new(LanguagePreference.German, "Deutsch"),
        new(LanguagePreference.Italian, "Italiano"),
        new(LanguagePreference.Spanish, "Español"),
        new(LanguagePreference.Portuguese, "Português"),
        new(LanguagePreference.Dutch, "Nederlands")
    ];

    public GeneralSettingsViewModel(
        GeneralSettings settings,
        IThemeService themeService,
        ILaunchAtLoginService launchAtLoginService,
        Func<Task> persistAsync,
        Func<LanguagePreference, Task> applyLanguageAsync)
    {
        _settings = settings;
        _themeService = themeService;
        _launchAtLoginService = launchAtLoginService;
        _persistAsync = persistAsync;
        _applyLanguageAsync = applyLanguageAsync;

        // Backing fields are assigned directly so the generated change handlers do not run during
        // construction: no theme apply, language apply or persist happens here.
        selectedTheme = settings.Theme;
        selectedAccentColor = settings.AccentColor;
        selectedLanguage = settings.Language;
        isLaunchAtLoginAvailable = launchAtLoginService.IsSupported;
    }

    public ThemePreferenceOption SelectedThemeOption
    {
        // First needs an option for every value SelectedTheme can hold; a value with no entry
        // makes this getter throw.
        get => ThemeOptions.First(option => option.Value == SelectedTheme);
        // Goes through SelectedTheme, whose change handler raises the notification for this option
        // property.
        set => SelectedTheme = value.Value;
    }

    public AccentColorPreferenceOption SelectedAccentColorOption
    {
        get => AccentColorOptions.First(option => option.Value == SelectedAccentColor);
        set => SelectedAccentColor = value.Value;
    }

    public LanguagePreferenceOption SelectedLanguageOption
    {
        get => LanguageOptions.First(option => option.Value == SelectedLanguage);
        set => SelectedLanguage = value.Value;
    }

    [ObservableProperty]
    private ThemePreference selectedTheme;

    [ObservableProperty]
    private AccentColorPreference selectedAccentColor;

    [ObservableProperty]
    private LanguagePreference selectedLanguage;

    [ObservableProperty]
    private bool isLaunchAtLoginAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowLaunchAtLoginSuggestion))]
    private bool isLaunchAtLoginEnabled;

    [ObservableProperty]
    private bool isLaunchAtLoginBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLaunchAtLoginStatusMessage))]
    private string? launchAtLoginStatusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowLaunchAtLoginSuggestion))]
    private bool requiresLaunchAtLoginApproval;

    public bool HasLaunchAtLoginStatusMessage => !string.IsNullOrWhiteSpace(LaunchAtLoginStatusMessage);

    /// <summary>
    /// For example, if the feature is available and the service offers opt-in, an enabled item that
    /// still needs approval gives true, and an enabled, approved item gives false.
    /// </summary>
    public bool ShouldShowLaunchAtLoginSuggestion =>
        IsLaunchAtLoginAvailable &&
        _launchAtLoginService.ShouldOfferUserOptIn &&
        (!IsLaunchAtLoginEnabled || RequiresLaunchAtLoginApproval);

    /// <summary>
    /// Calling this again does nothing once it has run. If the feature is unsupported it returns
    /// before setting _isInitialized, so the toggle stays inert. On first run it may enable the
    /// item once and record that a choice was made.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!IsLaunchAtLoginAvailable)
        {
            return;
        }

        if (_isInitialized)
        {
            return;
        }

        // Set before the first await, so a second call made while this one is still running
        // returns at once.
        _isInitialized = true;

        try
        {
            // Continuations stay on the captured context because they set properties bound to the
            // view.
            var status = await _launchAtLoginService.GetStatusAsync().ConfigureAwait(true);

            if (_launchAtLoginService.ShouldEnableOnFirstRun && !_settings.HasConfiguredLaunchAtLogin)
            {
                status = await _launchAtLoginService.SetEnabledAsync(true).ConfigureAwait(true);
                await MarkLaunchAtLoginConfiguredAsync().ConfigureAwait(true);
            }

            ApplyLaunchAtLoginStatus(status);
        }
        catch (Exception exception)
        {
            // _isInitialized stays true after a failure, so a later call does not retry the read.
            LaunchAtLoginStatusMessage = AppLocalizer.Format("Startup_StatusReadFailed", exception.Message);
        }
    }

    [RelayCommand]
    private void OpenLoginItemsSettings() => _launchAtLoginService.OpenSystemSettings();

    [RelayCommand]
    private Task EnableLaunchAtLoginAsync() => UpdateLaunchAtLoginAsync(true);

    /// <summary>
    /// On failure, the real status is read again so the toggle matches the system, and the error
    /// message is kept. If that read also fails, the toggle is shown as disabled.
    /// </summary>
    private async Task UpdateLaunchAtLoginAsync(bool enabled)
    {
        IsLaunchAtLoginBusy = true;
        // Clears any earlier message so only the outcome of this attempt is shown.
        LaunchAtLoginStatusMessage = null;

        try
        {
            var status = await _launchAtLoginService.SetEnabledAsync(enabled).ConfigureAwait(true);
            await MarkLaunchAtLoginConfiguredAsync().ConfigureAwait(true);
            ApplyLaunchAtLoginStatus(status);
        }
        catch (Exception exception)
        {
            LaunchAtLoginStatusMessage = AppLocalizer.Format("Startup_ChangeFailed", exception.Message);

            try
            {
                var status = await _launchAtLoginService.GetStatusAsync().ConfigureAwait(true);
                ApplyLaunchAtLoginStatus(status, preserveMessage: true);
            }
            catch
            {
                ApplyLaunchAtLoginStatus(LaunchAtLoginStatus.Disabled, preserveMessage: true);
            }
        }
        finally
        {
            IsLaunchAtLoginBusy = false;
        }
    }

    /// <summary>
    /// Persists only when the flag first turns true; later calls do nothing.
    /// </summary>
    private async Task MarkLaunchAtLoginConfiguredAsync()
    {
        if (_settings.HasConfiguredLaunchAtLogin)
        {
            return;
        }

        _settings.HasConfiguredLaunchAtLogin = true;
        await _persistAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Enabled and RequiresApproval both turn the toggle on, and only RequiresApproval sets the
    /// approval flag. Unless preserveMessage is set, the message matches the status, and any other
    /// status clears it.
    /// </summary>
    private void ApplyLaunchAtLoginStatus(LaunchAtLoginStatus status, bool preserveMessage = false)
    {
        _isUpdatingLaunchAtLogin = true;

        try
        {
            IsLaunchAtLoginEnabled = status is LaunchAtLoginStatus.Enabled or LaunchAtLoginStatus.RequiresApproval;
            RequiresLaunchAtLoginApproval = status == LaunchAtLoginStatus.RequiresApproval;

            if (!preserveMessage)
            {
                LaunchAtLoginStatusMessage = status switch
                {
                    LaunchAtLoginStatus.Enabled => AppLocalizer.Get("Startup_Enabled"),
                    LaunchAtLoginStatus.RequiresApproval => AppLocalizer.Get("Startup_RequiresApproval"),
                    _ => null
                };
            }
        }
        finally
        {
            _isUpdatingLaunchAtLogin = false;
        }
    }

    /// <summary>
    /// Awaits the persistence callback; the change handlers below start it without awaiting.
    /// </summary>
    private async Task PersistSafelyAsync() => await _persistAsync().ConfigureAwait(true);

    private async Task ApplyLanguageSafelyAsync(LanguagePreference preference)
    {
        // Keep the combo box collection mutation out of its own value-change callback.
        await Task.Yield();
        await _applyLanguageAsync(preference).ConfigureAwait(true);
    }

    partial void OnSelectedThemeChanged(ThemePreference value)
    {
        // The option property is computed from the enum, so its change must be raised by hand.
        OnPropertyChanged(nameof(SelectedThemeOption));
        _settings.Theme = value;
        // Passes the current accent so theme and accent are always applied as a pair.
        _themeService.Apply(value, SelectedAccentColor);
        _ = PersistSafelyAsync();
    }

    partial void OnSelectedAccentColorChanged(AccentColorPreference value)
    {
        OnPropertyChanged(nameof(SelectedAccentColorOption));
        _settings.AccentColor = value;
        _themeService.Apply(SelectedTheme, value);
        _ = PersistSafelyAsync();
    }

    partial void OnSelectedLanguageChanged(LanguagePreference value)
    {
        OnPropertyChanged(nameof(SelectedLanguageOption));
        _settings.Language = value;
        // Persistence is not called here as it is for theme and accent; only the settings field is
        // updated before the callback runs.
        _ = ApplyLanguageSafelyAsync(value);
    }

    partial void OnIsLaunchAtLoginEnabledChanged(bool value)
    {
        // Example: when ApplyLaunchAtLoginStatus sets IsLaunchAtLoginEnabled to true, the guard
        // flag is set, so this returns and no SetEnabledAsync call follows.
        if (!_isInitialized || _isUpdatingLaunchAtLogin)
        {
            return;
        }

        _ = UpdateLaunchAtLoginAsync(value);
    }
}

/// <summary>
/// ToString returns Name so a control showing the record as text displays the localized label.
/// </summary>
public sealed record ThemePreferenceOption(ThemePreference Value, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// PreviewBrush lets the view draw a color swatch next to the accent name.
/// </summary>
public sealed record AccentColorPreferenceOption(AccentColorPreference Value, string Name, IBrush PreviewBrush)
{
    public override string ToString() => Name;
}
