using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class AboutSettingsViewModel : ViewModelBase
{
    private const string DeveloperName = "Alex Sample";

    private static readonly Uri TalrelixWebsiteUri = new(
        "https://talrelix.example/?mtm_campaign=talrelix&mtm_source=talrelix-app&mtm_medium=application&mtm_content=about-website");
    private static readonly Uri TalrelixPrivacyUri = new(
        "https://talrelix.example/privacy/?mtm_campaign=talrelix&mtm_source=talrelix-app&mtm_medium=application&mtm_content=about-privacy");
    private static readonly Uri TalrelixDeveloperUri = new(
        "https://developer.example/?mtm_campaign=talrelix&mtm_source=talrelix-app&mtm_medium=application&mtm_content=about-developer");
    private const string AboutTrackingQuery = "?mtm_campaign=talrelix&mtm_source=talrelix-app&mtm_medium=application&mtm_content=";
    private const string WebsiteIconPath =
        "M12,2A10,10 0 1,0 12,22A10,10 0 0,0 12,2M19.93,11H16.92A15.7,15.7 0 0,0 15.74,5.95A8.03,8.03 0 0,1 19.93,11M12,4C13.1,5.33 14,7.7 14.17,11H9.83C10,7.7 10.9,5.33 12,4M4.07,13H7.08A15.7,15.7 0 0,0 8.26,18.05A8.03,8.03 0 0,1 4.07,13M4.07,11A8.03,8.03 0 0,1 8.26,5.95A15.7,15.7 0 0,0 7.08,11H4.07M12,20C10.9,18.67 10,16.3 9.83,13H14.17C14,16.3 13.1,18.67 12,20M15.74,18.05A15.7,15.7 0 0,0 16.92,13H19.93A8.03,8.03 0 0,1 15.74,18.05Z";
    private const string PrivacyIconPath =
        "M12,2L4,5V11C4,16.55 7.84,21.74 12,23C16.16,21.74 20,16.55 20,11V5L12,2M12,4.18L18,6.43V11C18,15.52 15.08,19.69 12,20.91C8.92,19.69 6,15.52 6,11V6.43L12,4.18Z";
    private const string DeveloperIconPath =
        "M12,4A4,4 0 1,0 12,12A4,4 0 0,0 12,4M12,14C7.58,14 4,15.79 4,18V20H20V18C20,15.79 16.42,14 12,14Z";
    private readonly IAppDiagnosticsService? _diagnostics;
    private readonly IStoreReviewService _storeReviewService;
    private readonly IWindowManager _windowManager;
    private readonly IDebugCrashService? _debugCrashService;
    private readonly IDebugAppUpdateService? _debugAppUpdateService;
    private readonly ISelfUpdateService? _selfUpdateService;

    public AboutSettingsViewModel()
        : this(null, null, null, null, false, null, null, null, null)
    {
    }

    public AboutSettingsViewModel(
        IAppDiagnosticsService? diagnostics,
        IStoreReviewService storeReviewService,
        IWindowManager windowManager,
        IDebugCrashService? debugCrashService = null,
        bool isSupporter = false,
        string? supportId = null,
        IApplicationVersionProvider? applicationVersionProvider = null,
        IDebugAppUpdateService? debugAppUpdateService = null,
        ISelfUpdateService? selfUpdateService = null)
    {
        _diagnostics = diagnostics;
        _storeReviewService = storeReviewService;
        _windowManager = windowManager;
        _debugCrashService = debugCrashService;
        _debugAppUpdateService = debugAppUpdateService;
        _selfUpdateService = selfUpdateService;
        var version = (applicationVersionProvider ?? new AssemblyApplicationVersionProvider()).GetVersion();
        Version = string.IsNullOrWhiteSpace(version.Version) ? AppLocalizer.Get("Common_Unknown") : version.Version;
        BuildNumber = string.IsNullOrWhiteSpace(version.BuildNumber) ? null : version.BuildNumber;
        this.isSupporter = isSupporter;
        this.supportId = supportId;

        FeedbackCategories =
        [
            new FeedbackCategoryOption(FeedbackCategory.Suggestion, AppLocalizer.Get("About_CommentOrSuggestion")),
            new FeedbackCategoryOption(FeedbackCategory.Bug, AppLocalizer.Get("About_BugReport"))
        ];
        Links =
        [
            new AboutLinkItem(AppLocalizer.Get("About_Website"), WebsiteUri, WebsiteIconPath),
            new AboutLinkItem(AppLocalizer.Get("About_Privacy"), PrivacyUri, PrivacyIconPath),
            new AboutLinkItem(AppLocalizer.Format("About_Developer", DeveloperName), DeveloperUri, DeveloperIconPath)
        ];
        selectedFeedbackCategory = FeedbackCategories[0];
        SendFeedbackCommand = new AsyncRelayCommand(SendFeedbackAsync, CanSendFeedback);
        RateCommand = new RelayCommand(RequestStoreReview, () => CanRequestStoreReview);
        ShowFeedbackCommand = new RelayCommand(() => IsFeedbackFormVisible = true, () => IsDiagnosticsEnabled);
        HideFeedbackCommand = new RelayCommand(() => IsFeedbackFormVisible = false);
        ShowRatingPromptCommand = new AsyncRelayCommand(ShowRatingPromptAsync);
        ShowCrashConfirmationCommand = new RelayCommand(
            () => IsCrashConfirmationVisible = true,
            () => IsDebugCrashAvailable && !IsCrashConfirmationVisible);
        CancelCrashCommand = new RelayCommand(
            () => IsCrashConfirmationVisible = false,
            () => IsCrashConfirmationVisible);
        TriggerFatalCrashCommand = new RelayCommand(
            TriggerFatalCrash,
            () => IsDebugCrashAvailable && IsCrashConfirmationVisible);
        SimulateUpdateCommand = new AsyncRelayCommand(() => SimulateUpdateAsync(false), () => IsDebugAppUpdateAvailable);
        SimulateImportantUpdateCommand = new AsyncRelayCommand(() => SimulateUpdateAsync(true), () => IsDebugAppUpdateAvailable);
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync, () => CanCheckForUpdates);
    }

    public string ApplicationName => "Talrelix";
    public string Description => AppLocalizer.Get("Application_Description");
    public string Version { get; }
    public string? BuildNumber { get; }
    public string VersionLabel => BuildNumber is null
        ? AppLocalizer.Format("About_Version", Version)
        : AppLocalizer.Format("About_VersionWithBuild", Version, BuildNumber);
    public string RateButtonText => AppLocalizer.Get(
        OperatingSystem.IsMacOS() ? "About_RateRewriteAppStore" :
        OperatingSystem.IsWindows() ? "About_RateRewriteMicrosoftStore" :
        "About_RateRewrite");
    public string Copyright => AppLocalizer.Format("About_Copyright", DateTime.Now.Year);
    public Uri WebsiteUri => TalrelixWebsiteUri;
    public Uri PrivacyUri => TalrelixPrivacyUri;
    public Uri DeveloperUri => TalrelixDeveloperUri;
    public IReadOnlyList<FeedbackCategoryOption> FeedbackCategories { get; }
    public IReadOnlyList<AboutLinkItem> Links { get; }
    public bool HasFeedbackStatus => !string.IsNullOrWhiteSpace(FeedbackStatus);
    public bool HasSupportId => !string.IsNullOrWhiteSpace(SupportId);
    public bool HasUpdateStatus => !string.IsNullOrWhiteSpace(UpdateStatus);
    public bool CanRequestStoreReview => _storeReviewService?.IsAvailable == true;
    public bool IsDiagnosticsEnabled => _diagnostics?.IsEnabled == true;
    public bool IsDebugCrashAvailable => IsDebugBuild && _debugCrashService != null;
    public bool IsDebugAppUpdateAvailable => IsDebugBuild && _debugAppUpdateService != null;
    public bool CanCheckForUpdates => _selfUpdateService?.IsAvailable == true;
    public bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif
    public IAsyncRelayCommand SendFeedbackCommand { get; }
    public IRelayCommand RateCommand { get; }
    public IRelayCommand ShowFeedbackCommand { get; }
    public IRelayCommand HideFeedbackCommand { get; }
    public IAsyncRelayCommand ShowRatingPromptCommand { get; }
    public IRelayCommand ShowCrashConfirmationCommand { get; }
    public IRelayCommand CancelCrashCommand { get; }
    public IRelayCommand TriggerFatalCrashCommand { get; }
    public IAsyncRelayCommand SimulateUpdateCommand { get; }
    public IAsyncRelayCommand SimulateImportantUpdateCommand { get; }
    public IAsyncRelayCommand CheckForUpdatesCommand { get; }

    [ObservableProperty]
    private FeedbackCategoryOption selectedFeedbackCategory;

    [ObservableProperty]
    private string feedbackTitle = string.Empty;

    [ObservableProperty]
    private string feedbackMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeedbackStatus))]
    private string? feedbackStatus;

    [ObservableProperty]
    private string contactEmail = string.Empty;

    [ObservableProperty]
    private bool isSendingFeedback;

    [ObservableProperty]
    private bool isFeedbackFormVisible;

    [ObservableProperty]
    private bool isCrashConfirmationVisible;

    [ObservableProperty]
    private bool isSupporter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSupportId))]
    private string? supportId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateStatus))]
    private string? updateStatus;

    private bool CanSendFeedback() =>
        _diagnostics?.IsEnabled == true &&
        !IsSendingFeedback &&
        !string.IsNullOrWhiteSpace(FeedbackTitle) &&
        !string.IsNullOrWhiteSpace(FeedbackMessage) &&
        IsValidOptionalEmail(ContactEmail);

    private Task SimulateUpdateAsync(bool isImportant) =>
        _debugAppUpdateService?.SimulateAsync(isImportant) ?? Task.CompletedTask;

    private async Task CheckForUpdatesAsync()
    {
        if (_selfUpdateService?.IsAvailable != true)
        {
            return;
        }

        UpdateStatus = null;
        try
        {
            await _selfUpdateService.CheckForUpdatesAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning(
                "The manual update check could not be started: {0}",
                exception.Message);
            UpdateStatus = AppLocalizer.Get("Update_CheckFailed");
        }
    }

    private async Task SendFeedbackAsync()
    {
        if (_diagnostics is null || !CanSendFeedback())
        {
            return;
        }

        IsSendingFeedback = true;
        FeedbackStatus = null;
        try
        {
            var result = await _diagnostics.SendFeedbackAsync(
                new FeedbackRequest(
                    SelectedFeedbackCategory.Category,
                    FeedbackTitle,
                    FeedbackMessage,
                    string.IsNullOrWhiteSpace(ContactEmail) ? null : ContactEmail.Trim())).ConfigureAwait(true);
            if (result.IsAccepted)
            {
                FeedbackTitle = string.Empty;
                FeedbackMessage = string.Empty;
                FeedbackStatus = result.Sent ? AppLocalizer.Get("Feedback_Sent") : AppLocalizer.Get("Feedback_Queued");
            }
            else
            {
                FeedbackStatus = result.ErrorMessage ?? AppLocalizer.Get("Feedback_SendFailed");
            }
        }
        catch (Exception exception)
        {
            FeedbackStatus = AppLocalizer.Format("Feedback_SendFailedDetail", exception.Message);
        }
        finally
        {
            IsSendingFeedback = false;
        }
    }

    private void RequestStoreReview() => _storeReviewService?.TryRequestReview();

    private async Task ShowRatingPromptAsync()
    {
        if (_windowManager is not null)
        {
            await _windowManager.ShowRatingPromptAsync(true).ConfigureAwait(true);
        }
    }

    private void TriggerFatalCrash()
    {
        _debugCrashService?.TriggerFatalCrash();
    }

    private static bool IsValidOptionalEmail(string? value) =>
        string.IsNullOrWhiteSpace(value) || MailAddress.TryCreate(value.Trim(), out _);

    [SuppressMessage("Maintainability", "CA1508:Dead conditional code is detected", Justification = "CommunityToolkit's generator emits this guarded notification for optional relay commands.")]
    partial void OnFeedbackTitleChanged(string value) =>
        SendFeedbackCommand.NotifyCanExecuteChanged();

    [SuppressMessage("Maintainability", "CA1508:Dead conditional code is detected", Justification = "CommunityToolkit's generator emits this guarded notification for optional relay commands.")]
    partial void OnFeedbackMessageChanged(string value) =>
        SendFeedbackCommand.NotifyCanExecuteChanged();

    [SuppressMessage("Maintainability", "CA1508:Dead conditional code is detected", Justification = "CommunityToolkit's generator emits this guarded notification for optional relay commands.")]
    partial void OnContactEmailChanged(string value) =>
        SendFeedbackCommand.NotifyCanExecuteChanged();

    [SuppressMessage("Maintainability", "CA1508:Dead conditional code is detected", Justification = "CommunityToolkit's generator emits this guarded notification for optional relay commands.")]
    partial void OnIsSendingFeedbackChanged(bool value) =>
        SendFeedbackCommand.NotifyCanExecuteChanged();

    [SuppressMessage("Maintainability", "CA1508:Dead conditional code is detected", Justification = "CommunityToolkit's generator emits this guarded notification for optional relay commands.")]
    partial void OnIsCrashConfirmationVisibleChanged(bool value)
    {
        ShowCrashConfirmationCommand.NotifyCanExecuteChanged();
        CancelCrashCommand.NotifyCanExecuteChanged();
        TriggerFatalCrashCommand.NotifyCanExecuteChanged();
    }
}
