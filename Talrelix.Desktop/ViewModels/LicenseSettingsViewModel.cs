using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.ViewModels;

/// <summary>
/// Presents trial, purchase, account and Talrelix Cloud usage state for the onboarding window and the License page.
/// </summary>
public sealed partial class LicenseSettingsViewModel : ViewModelBase
{
    private const int TrialDays = 7;
    private static readonly TimeSpan SignInPollInterval = TimeSpan.FromSeconds(2);

    private readonly IAppAccessService _accessService;
    private readonly ITalrelixCommerceService _commerceService;
    private readonly ITalrelixCloudService _cloudService;
    private readonly ISettingsStore _settingsStore;
    private readonly IDebugAppAccessService? _debugAccessService;
    private readonly IDebugAppResetService? _debugResetService;
    private AppAccessStatus? _status;
    private IReadOnlyList<AppStoreProduct> _products = [];
    private TalrelixAccountStatus? _account;
    private TalrelixCloudQuotaStatus? _quota;
    private string? _providerId;
    private string? _statusMessage;
    private bool _isErrorStatus;
    private string? _accountStatusMessage;
    private DebugLicensePreview? _debugPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private bool isBusy = true;

    [ObservableProperty]
    private string? accountEmail;

    public LicenseSettingsViewModel(
        IAppAccessService accessService,
        ITalrelixCommerceService commerceService,
        ITalrelixCloudService cloudService,
        ISettingsStore settingsStore,
        IDebugAppAccessService? debugAccessService = null,
        IDebugAppResetService? debugResetService = null)
    {
        _accessService = accessService;
        _commerceService = commerceService;
        _cloudService = cloudService;
        _cloudService.QuotaStatusChanged += (_, status) => Dispatcher.UIThread.Post(() =>
        {
            _quota = status;
            NotifyAll();
        });
        _settingsStore = settingsStore;
        _settingsStore.SettingsChanged += (_, settings) => Dispatcher.UIThread.Post(() =>
        {
            _providerId = settings.AiProvider.ProviderId;
            NotifyAll();
        });
        _debugAccessService = debugAccessService;
        _debugResetService = debugResetService;

        StartTrialCommand = new AsyncRelayCommand(() => RunAsync(async () => await _accessService.StartTrialAsync().ConfigureAwait(true)));
        PurchaseStandardCommand = new AsyncRelayCommand(() => PurchaseAsync(AppPurchaseCatalog.StandardUnlockProductId));
        PurchaseSupporterCommand = new AsyncRelayCommand(() => PurchaseAsync(AppPurchaseCatalog.SupporterUnlockProductId));
        PurchaseCloudSubscriptionCommand = new AsyncRelayCommand(() => PurchaseAsync(AppPurchaseCatalog.CloudSubscriptionProductId));
        PurchaseTopUpCommand = new AsyncRelayCommand(() => PurchaseAsync(AppPurchaseCatalog.CloudTopUpProductId));
        RestoreCommand = new AsyncRelayCommand(() => RunAsync(async () => await _accessService.RestorePurchasesAsync().ConfigureAwait(true)));
        ManageSubscriptionCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            await _accessService.OpenSubscriptionManagementAsync().ConfigureAwait(true);
            return null;
        }));
        SendAccountSignInLinkCommand = new AsyncRelayCommand(SendAccountSignInLinkAsync);
        SignOutAccountCommand = new AsyncRelayCommand(SignOutAccountAsync);
        RefreshCloudUsageCommand = new AsyncRelayCommand(async () =>
        {
            await LoadCloudUsageAsync().ConfigureAwait(true);
            NotifyAll();
        });
        UseTalrelixCloudCommand = new AsyncRelayCommand(UseTalrelixCloudAsync);
        GrantDebugAccessCommand = new AsyncRelayCommand(
            () => RunAsync(async () =>
            {
                await _debugAccessService!.GrantLocalAccessAsync().ConfigureAwait(true);
                return null;
            }),
            () => IsDebugBuild && _debugAccessService is not null);
        SimulateSupporterPurchaseCommand = new AsyncRelayCommand(
            () => RunAsync(async () =>
            {
                await _debugAccessService!.GrantSupporterAccessAsync().ConfigureAwait(true);
                return null;
            }),
            () => IsDebugBuild && _debugAccessService is not null);
        ResetDebugDataCommand = new AsyncRelayCommand(
            () => RunAsync(async () =>
            {
                await _debugResetService!.ResetLocalDataAsync().ConfigureAwait(true);
                return null;
            }),
            () => IsDebugResetAvailable);
        PreviewDebugLicenseViewCommand = new RelayCommand<string>(
            preview =>
            {
                _debugPreview = Enum.TryParse<DebugLicensePreview>(preview, out var parsed) ? parsed : null;
                NotifyAll();
            },
            _ => IsDebugBuild);
        RestoreDebugLicenseViewCommand = new RelayCommand(() =>
        {
            _debugPreview = null;
            NotifyAll();
        });
    }

    /// <summary>
    /// Raised when access appears where there was none, so the onboarding window can give way.
    /// </summary>
    public event EventHandler? AccessGranted;

    public IAsyncRelayCommand StartTrialCommand { get; }
    public IAsyncRelayCommand PurchaseStandardCommand { get; }
    public IAsyncRelayCommand PurchaseSupporterCommand { get; }
    public IAsyncRelayCommand PurchaseCloudSubscriptionCommand { get; }
    public IAsyncRelayCommand PurchaseTopUpCommand { get; }
    public IAsyncRelayCommand RestoreCommand { get; }
    public IAsyncRelayCommand ManageSubscriptionCommand { get; }
    public IAsyncRelayCommand SendAccountSignInLinkCommand { get; }
    public IAsyncRelayCommand SignOutAccountCommand { get; }
    public IAsyncRelayCommand RefreshCloudUsageCommand { get; }
    public IAsyncRelayCommand UseTalrelixCloudCommand { get; }
    public IAsyncRelayCommand GrantDebugAccessCommand { get; }
    public IAsyncRelayCommand SimulateSupporterPurchaseCommand { get; }
    public IAsyncRelayCommand ResetDebugDataCommand { get; }
    public IRelayCommand<string> PreviewDebugLicenseViewCommand { get; }
    public IRelayCommand RestoreDebugLicenseViewCommand { get; }

    public bool IsReady => !IsBusy;
    public string? StatusMessage => _statusMessage;
    public bool HasErrorStatusMessage => _isErrorStatus && !string.IsNullOrWhiteSpace(_statusMessage);
    public bool HasInfoStatusMessage => !_isErrorStatus && !string.IsNullOrWhiteSpace(_statusMessage);

    public string AccessTitle => AppLocalizer.Get(View?.Kind switch
    {
        AppAccessKind.TrialNotStarted => "License_TrialNotStartedTitle",
        AppAccessKind.Trial => "License_TrialTitle",
        AppAccessKind.Purchased => "License_PurchasedTitle",
        AppAccessKind.PurchasedSupporter => "License_SupporterTitle",
        AppAccessKind.Complimentary => "License_ComplimentaryTitle",
        _ => "License_TrialExpiredTitle"
    });

    public string AccessDescription => View switch
    {
        { Kind: AppAccessKind.TrialNotStarted } => TrialNotStartedDescription,
        { Kind: AppAccessKind.Trial } view => AppLocalizer.Format(
            "License_TrialDescription",
            (int)Math.Ceiling(view.TrialRemaining.TotalDays),
            FormatDate(view.TrialEndsAtUtc)),
        { Kind: AppAccessKind.Purchased } => AppLocalizer.Get("License_PurchasedDescription"),
        { Kind: AppAccessKind.PurchasedSupporter } => AppLocalizer.Get("License_SupporterDescription"),
        { Kind: AppAccessKind.Complimentary } => AppLocalizer.Get("License_ComplimentaryDescription"),
        _ => AppLocalizer.Get("License_TrialExpiredDescription")
    };

    public bool IsSupporter => View?.Kind == AppAccessKind.PurchasedSupporter;
    public bool IsTrialNotStarted => View?.Kind == AppAccessKind.TrialNotStarted;
    public bool IsExpired => View?.Kind == AppAccessKind.TrialExpired;
    public bool ShowTrialOption => IsTrialNotStarted;
    public string TrialOptionDescription => TrialNotStartedDescription;
    public string TrialNotStartedDescription => AppLocalizer.Format("License_TrialNotStartedDescription", TrialDays);
    public bool ShowPurchaseOptions => _accessService.CanPurchase && View is { HasPermanentUnlock: false };
    public bool ShowPermanentUnlockOptions => ShowPurchaseOptions;
    public bool ShowDirectPurchaseCurrencyNote =>
        ShowPurchaseOptions && _accessService.PurchaseChannel == AppPurchaseChannel.Direct;

    public string StandardProductTitle => ProductText(AppPurchaseCatalog.StandardUnlockProductId, product => product.DisplayName, "License_StandardProductTitle");
    public string StandardProductDescription => ProductText(AppPurchaseCatalog.StandardUnlockProductId, product => product.Description, "License_StandardProductDescription");
    public string StandardPurchaseButtonText => PriceText(AppPurchaseCatalog.StandardUnlockProductId, "License_Buy", "License_BuyFor");
    public string SupporterProductTitle => ProductText(AppPurchaseCatalog.SupporterUnlockProductId, product => product.DisplayName, "License_SupporterProductTitle");
    public string SupporterProductDescription => ProductText(AppPurchaseCatalog.SupporterUnlockProductId, product => product.Description, "License_SupporterProductDescription");
    public string SupporterPurchaseButtonText => PriceText(AppPurchaseCatalog.SupporterUnlockProductId, "License_Buy", "License_BuyFor");
    public string CloudSubscriptionTitle => ProductText(AppPurchaseCatalog.CloudSubscriptionProductId, product => product.DisplayName, "License_CloudSubscriptionTitle");
    public string CloudSubscriptionDescription => ProductText(AppPurchaseCatalog.CloudSubscriptionProductId, product => product.Description, "License_CloudSubscriptionDescription");
    public string CloudSubscriptionButtonText => PriceText(AppPurchaseCatalog.CloudSubscriptionProductId, "License_Subscribe", "License_SubscribeFor");
    public string TopUpButtonText => PriceText(AppPurchaseCatalog.CloudTopUpProductId, "License_TopUp", "License_TopUpFor");

    public bool HasCloudAccess => View?.HasCloudAccess == true;
    public bool IsPaidCloudSubscription => View?.HasActiveCloudSubscription == true;
    public bool ShowCloudSubscriptionButton => _accessService.CanPurchase && !IsTrialNotStarted && !IsPaidCloudSubscription;
    public bool UsesAppleIntelligence => _providerId == AiProviderIds.AppleIntelligence;
    public bool ShowCloudInactiveNotice => HasCloudAccess && _providerId != AiProviderIds.TalrelixCloud;
    public bool ShowCloudUsage => HasCloudAccess && _providerId == AiProviderIds.TalrelixCloud;
    public string CloudInactiveDescription => AppLocalizer.Get("License_CloudInactiveDescription");
    public int CloudUsagePercent => Math.Clamp(_quota?.UsagePercent ?? 0, 0, 100);
    public string CloudUsageDescription => _quota is null
        ? AppLocalizer.Get("Menu_CloudUsageUnavailable")
        : AppLocalizer.Format("Menu_CloudUsage", CloudUsagePercent);
    public string CloudUsageLevelText => _quota is null ? string.Empty : LevelText(_quota.Level);
    public bool IsCloudUsageWarning => IsWarning(_quota?.Level);
    public bool IsCloudUsageCritical => IsCritical(_quota?.Level);
    public bool HasCloudPeriod => CloudPeriodEndsAt is not null;
    public string CloudPeriodDescription => CloudPeriodEndsAt is { } endsAt
        ? AppLocalizer.Format("License_CloudPeriodEnds", FormatDate(endsAt))
        : string.Empty;
    public bool HasTopUpCredit => _quota?.HasTopUpCredit == true || _debugPreview == DebugLicensePreview.CloudTopUp;
    public int TopUpUsagePercent => Math.Clamp(_quota?.TopUpUsagePercent ?? 0, 0, 100);
    public string TopUpUsageDescription => AppLocalizer.Format("License_TopUpUsage", TopUpUsagePercent);
    public bool IsTopUpUsageWarning => IsWarning(_quota?.TopUpLevel);
    public bool IsTopUpUsageCritical => IsCritical(_quota?.TopUpLevel);

    public bool IsAccountRequired => _accessService.RequiresAccount;
    public bool IsAccountSignedIn => _account?.IsSignedIn == true;
    public bool ShowAccountSignIn => IsAccountRequired && !IsAccountSignedIn;
    public string AccountDescription => AppLocalizer.Get("Account_Description");
    public string SignedInAccountDescription => AppLocalizer.Format("Account_SignedInAs", _account?.Email ?? string.Empty);
    public string? AccountStatusMessage => _accountStatusMessage;
    public bool HasAccountStatusMessage => !string.IsNullOrWhiteSpace(_accountStatusMessage);

    public bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif
    public bool IsDebugAccessAvailable => IsDebugBuild && _debugAccessService is not null && _status?.HasAccess != true;
    public bool IsDebugSupporterSimulationAvailable =>
        IsDebugBuild && _debugAccessService is not null && _status?.Kind != AppAccessKind.PurchasedSupporter;
    public bool IsDebugResetAvailable => IsDebugBuild && _debugResetService is not null;
    public bool IsDebugViewPreviewActive => _debugPreview is not null;

    /// <summary>
    /// The access status as shown; a debug preview changes only what the page shows, never the access.
    /// </summary>
    private AppAccessStatus? View => _status is null ? null : _debugPreview switch
    {
        DebugLicensePreview.StandardPurchase => _status with
        {
            Kind = AppAccessKind.Purchased,
            PurchasedProductId = AppPurchaseCatalog.StandardUnlockProductId
        },
        DebugLicensePreview.SupporterPurchase => _status with
        {
            Kind = AppAccessKind.PurchasedSupporter,
            PurchasedProductId = AppPurchaseCatalog.SupporterUnlockProductId
        },
        DebugLicensePreview.CloudSubscription or DebugLicensePreview.CloudTopUp => _status with
        {
            CloudSubscriptionState = CloudSubscriptionState.Active,
            CloudSubscriptionEndsAtUtc = DateTimeOffset.UtcNow.AddMonths(1)
        },
        _ => _status
    };

    private DateTimeOffset? CloudPeriodEndsAt =>
        _quota?.PeriodEndsAt
        ?? View?.CloudSubscriptionEndsAtUtc
        ?? (View?.IsTrialActive == true ? View.TrialEndsAtUtc : View?.ComplimentaryAccessEndsAtUtc);

    /// <summary>
    /// Loads access, products, account and Cloud usage; safe to call again whenever the view is shown.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = _status is null;
        try
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(true);
            _providerId = settings.AiProvider.ProviderId;
            ApplyStatus(await _accessService.RefreshStatusAsync().ConfigureAwait(true));
            _products = await _accessService.GetProductsAsync().ConfigureAwait(true);
            if (IsAccountRequired)
            {
                _account = await _commerceService.GetAccountAsync().ConfigureAwait(true);
            }

            await LoadCloudUsageAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("The licence state could not be loaded: {0}", exception.Message);
            SetStatusMessage(ErrorText(exception), isError: true);
        }
        finally
        {
            IsBusy = false;
            NotifyAll();
        }
    }

    private Task PurchaseAsync(string productId) => RunAsync(async () => await _accessService.PurchaseAsync(productId).ConfigureAwait(true));

    private async Task RunAsync(Func<Task<AppPurchaseResult?>> operation)
    {
        SetStatusMessage(null, isError: false);
        try
        {
            var result = await operation().ConfigureAwait(true);
            switch (result?.Kind)
            {
                case AppPurchaseResultKind.Pending:
                    SetStatusMessage(AppLocalizer.Get("License_PurchasePending"), isError: false);
                    break;
                case AppPurchaseResultKind.Cancelled:
                    SetStatusMessage(AppLocalizer.Get("License_PurchaseCancelled"), isError: false);
                    break;
                case AppPurchaseResultKind.NotFound:
                    SetStatusMessage(AppLocalizer.Get("License_RestoreNotFound"), isError: false);
                    break;
                case AppPurchaseResultKind.Failed:
                    SetStatusMessage(result.ErrorMessage ?? AppLocalizer.Get("License_PurchaseFailed"), isError: true);
                    break;
                case AppPurchaseResultKind.Unavailable:
                    SetStatusMessage(result.ErrorMessage ?? AppLocalizer.Get("Commerce_Unavailable"), isError: true);
                    break;
            }

            ApplyStatus(await _accessService.GetStatusAsync().ConfigureAwait(true));
            await LoadCloudUsageAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("The licence action failed: {0}", exception.Message);
            SetStatusMessage(ErrorText(exception), isError: true);
        }

        NotifyAll();
    }

    private void ApplyStatus(AppAccessStatus status)
    {
        var hadAccess = _status?.HasAccess == true;
        _status = status;
        NotifyAll();
        if (!hadAccess && status.HasAccess)
        {
            AccessGranted?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task LoadCloudUsageAsync()
    {
        if (_status?.HasCloudAccess != true)
        {
            _quota = null;
            return;
        }

        try
        {
            _quota = await _cloudService.GetStatusAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Trace.TraceInformation("Talrelix Cloud usage could not be loaded: {0}", exception.Message);
            _quota = null;
        }
    }

    private async Task SendAccountSignInLinkAsync()
    {
        try
        {
            var email = AccountEmail?.Trim() ?? string.Empty;
            var challenge = await _commerceService
                .BeginSignInAsync(email, ApplicationCulture.Current.Name)
                .ConfigureAwait(true);
            SetAccountStatusMessage(AppLocalizer.Format("Account_LinkSent", email));

            while (true)
            {
                await Task.Delay(SignInPollInterval).ConfigureAwait(true);
                var signIn = await _commerceService.GetSignInStatusAsync(challenge.ChallengeId).ConfigureAwait(true);
                if (signIn.IsCompleted)
                {
                    SetAccountStatusMessage(null);
                    _account = await _commerceService.GetAccountAsync().ConfigureAwait(true);
                    ApplyStatus(await _accessService.RefreshStatusAsync().ConfigureAwait(true));
                    return;
                }

                if (signIn.IsExpired || DateTimeOffset.UtcNow >= signIn.ExpiresAt)
                {
                    SetAccountStatusMessage(AppLocalizer.Get("Account_SignInExpired"));
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            SetAccountStatusMessage(ErrorText(exception));
        }
    }

    private async Task SignOutAccountAsync()
    {
        try
        {
            await _commerceService.SignOutAsync().ConfigureAwait(true);
            _account = await _commerceService.GetAccountAsync().ConfigureAwait(true);
            ApplyStatus(await _accessService.RefreshStatusAsync().ConfigureAwait(true));
        }
        catch (Exception exception)
        {
            SetAccountStatusMessage(ErrorText(exception));
        }
    }

    private async Task UseTalrelixCloudAsync()
    {
        try
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(true);
            settings.AiProvider.ProviderId = AiProviderIds.TalrelixCloud;
            await _settingsStore.SaveAsync(settings).ConfigureAwait(true);
            _providerId = AiProviderIds.TalrelixCloud;
            await LoadCloudUsageAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            SetStatusMessage(ErrorText(exception), isError: true);
        }

        NotifyAll();
    }

    private void SetStatusMessage(string? message, bool isError)
    {
        _statusMessage = message;
        _isErrorStatus = isError;
        NotifyAll();
    }

    private void SetAccountStatusMessage(string? message)
    {
        _accountStatusMessage = message;
        NotifyAll();
    }

    private void NotifyAll()
    {
        // Every text and flag here derives from the same few facts.
        OnPropertyChanged(string.Empty);
    }

    private string ProductText(string productId, Func<AppStoreProduct, string> select, string fallbackKey)
    {
        var text = FindProduct(productId) is { } product ? select(product) : null;
        return string.IsNullOrWhiteSpace(text) ? AppLocalizer.Get(fallbackKey) : text;
    }

    private string PriceText(string productId, string key, string priceKey)
    {
        var price = FindProduct(productId)?.FormattedPrice;
        return string.IsNullOrWhiteSpace(price) ? AppLocalizer.Get(key) : AppLocalizer.Format(priceKey, price);
    }

    private AppStoreProduct? FindProduct(string productId) =>
        _products.FirstOrDefault(product => product.ProductId == productId);

    private static string LevelText(string level) => AppLocalizer.Get(level.ToLowerInvariant() switch
    {
        "warning" => "License_CloudLevelWarning",
        "critical" => "License_CloudLevelCritical",
        "exhausted" => "License_CloudLevelExhausted",
        _ => "License_CloudLevelNormal"
    });

    private static bool IsWarning(string? level) => string.Equals(level, "warning", StringComparison.OrdinalIgnoreCase);

    private static bool IsCritical(string? level) =>
        string.Equals(level, "critical", StringComparison.OrdinalIgnoreCase)
        || string.Equals(level, "exhausted", StringComparison.OrdinalIgnoreCase);

    private static string FormatDate(DateTimeOffset value) =>
        value.ToLocalTime().ToString("d", ApplicationCulture.Current);

    private static string ErrorText(Exception exception) =>
        exception is TalrelixCloudAccessException ? exception.Message : AppLocalizer.Get("License_RequestFailed");
}
