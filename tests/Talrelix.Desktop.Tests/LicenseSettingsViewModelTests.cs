using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.ViewModels;
using Talrelix.Infrastructure.Access;
using Talrelix.Infrastructure.Persistence;
using Talrelix.Stubs;

namespace Talrelix.Desktop.Tests;

public sealed class LicenseSettingsViewModelTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with an empty secret
    /// store that all of its access stores share.
    /// </summary>
    private readonly MemorySecretStore _secrets = new();

    [Fact]
    public async Task Unpaid_store_leaves_access_unchanged_and_shows_the_failure()
    {
        var viewModel = CreateViewModel(new AppStoreStandIn());
        var granted = 0;
        viewModel.AccessGranted += (_, _) => granted++;
        await viewModel.InitializeAsync();

        await viewModel.PurchaseStandardCommand.ExecuteAsync(null);

        Assert.True(viewModel.HasErrorStatusMessage);
        Assert.Equal(AppLocalizer.Get("License_PurchaseFailed"), viewModel.StatusMessage);
        // A failed purchase leaves the trial not started and keeps the purchase options visible.
        Assert.True(viewModel.IsTrialNotStarted);
        Assert.True(viewModel.ShowPurchaseOptions);
        // Because access did not change, AccessGranted must not have fired.
        Assert.Equal(0, granted);
        Assert.False(viewModel.GrantDebugAccessCommand.CanExecute(null));
        Assert.False(viewModel.IsDebugAccessAvailable);
    }

    /// <summary>
    /// AvaloniaFact is needed because the view model's reaction to settings saves is checked after
    /// draining the UI dispatcher.
    /// </summary>
    [AvaloniaFact]
    public async Task AccessGranted_fires_once_when_the_trial_gives_access_and_the_cloud_usage_follows_the_saved_provider()
    {
        var settings = new MemorySettingsStore();
        var viewModel = CreateViewModel(new AppStoreStandIn(), settings);
        var granted = 0;
        viewModel.AccessGranted += (_, _) => granted++;
        await viewModel.InitializeAsync();
        Assert.Equal(0, granted);

        // The trial is started, the view model is initialized again, and the trial is started a
        // second time. The count below requires AccessGranted to have fired only once across all
        // three steps.
        await viewModel.StartTrialCommand.ExecuteAsync(null);
        await viewModel.InitializeAsync();
        await viewModel.StartTrialCommand.ExecuteAsync(null);

        Assert.Equal(1, granted);
        Assert.False(viewModel.IsTrialNotStarted);
        Assert.Equal(AppLocalizer.Get("License_TrialTitle"), viewModel.AccessTitle);
        // After this sequence an error status is showing even though trial access was granted.
        Assert.True(viewModel.HasErrorStatusMessage);

        // Each provider is saved in turn. Cloud usage must show only for the Talrelix Cloud
        // provider, and the inactive notice only for any other provider.
        foreach (var providerId in new[] { AiProviderIds.OpenAi, AiProviderIds.TalrelixCloud })
        {
            await settings.SaveAsync(new RewriteSettings { AiProvider = { ProviderId = providerId } });
            // Draining the dispatcher lets the view model's handling of the save run before the
            // asserts.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(providerId == AiProviderIds.TalrelixCloud, viewModel.ShowCloudUsage);
            Assert.Equal(providerId != AiProviderIds.TalrelixCloud, viewModel.ShowCloudInactiveNotice);
        }
    }

    [Fact]
    public async Task Paid_purchase_grants_access_and_hides_the_unlock_offers()
    {
        var viewModel = CreateViewModel(new AppStoreStandIn { IsPaid = true });
        var granted = 0;
        viewModel.AccessGranted += (_, _) => granted++;
        await viewModel.InitializeAsync();

        await viewModel.PurchaseSupporterCommand.ExecuteAsync(null);

        // One successful purchase raises exactly one AccessGranted event.
        Assert.Equal(1, granted);
        Assert.True(viewModel.IsSupporter);
        // A supporter purchase hides the permanent unlock offers and leaves no error showing.
        Assert.False(viewModel.ShowPermanentUnlockOptions);
        Assert.False(viewModel.HasErrorStatusMessage);
    }

    private LicenseSettingsViewModel CreateViewModel(IAppPurchaseProvider store, ISettingsStore? settings = null)
    {
        var access = new AppAccessService(
            _secrets,
            new StoreEntitlementCacheStore(_secrets),
            new PurchaseEntitlementStore(_secrets),
            store,
            new OfflineCloud(),
            new OfflineCommerce(),
            new NoTrustedTime(),
            TimeProvider.System,
            isDirect: false);
        // The view model gets its own offline cloud and commerce doubles, so every call it makes
        // to them fails too.
        return new LicenseSettingsViewModel(access, new OfflineCommerce(), new OfflineCloud(), settings ?? new MemorySettingsStore());
    }

    private sealed class NoTrustedTime : ITrustedTimeProvider
    {
        /// <summary>
        /// Returns null, as if no trusted clock could be reached, rather than throwing.
        /// </summary>
        public Task<DateTimeOffset?> GetUtcNowAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<DateTimeOffset?>(null);
    }

    /// <summary>
    /// Every call throws HttpRequestException, the same failure a network call raises when offline.
    /// QuotaStatusChanged ignores subscribers, so it never fires.
    /// </summary>
    private sealed class OfflineCloud : ITalrelixCloudService
    {
        public event EventHandler<TalrelixCloudQuotaStatus>? QuotaStatusChanged { add { } remove { } }

        public Task<TalrelixCloudAccessStatus> GetAccessStatusAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixCloudSyncResult> SynchronizeEntitlementsAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixCloudQuotaStatus> GetStatusAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<AiResponse> RewriteAsync(AiRequest request, CancellationToken cancellationToken = default) => throw new HttpRequestException();
    }

    /// <summary>
    /// Every member throws HttpRequestException, so any commerce path the view model or access
    /// service takes fails the same way a network outage would.
    /// </summary>
    private sealed class OfflineCommerce : ITalrelixCommerceService
    {
        public Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixAccountStatus> GetAccountAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixSignInChallenge> BeginSignInAsync(string email, string locale, CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixSignInStatus> GetSignInStatusAsync(Guid challengeId, CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task SignOutAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<IReadOnlyList<TalrelixCommerceProduct>> GetCommerceProductsAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixLicenseLease?> GetLicenseLeaseAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixTrialActivation> StartCommerceTrialAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixCheckoutSession> StartCheckoutAsync(string productId, string locale, CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<TalrelixCheckoutStatus> GetCheckoutStatusAsync(Guid attemptId, CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<Uri?> CreateBillingPortalAsync(string locale, CancellationToken cancellationToken = default) => throw new HttpRequestException();
    }
}
