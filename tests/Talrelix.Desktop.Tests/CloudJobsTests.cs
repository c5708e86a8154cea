/*
 * Three tests join real view models or helpers with doubles. CloudDouble raises quota changes on
 * demand and counts synchronization calls, all of which fail. DirectAccessDouble reports a direct
 * install that needs an account and has no access. The licence test instead runs the real cloud
 * service over CloudStandIn, and the tray test runs as an AvaloniaFact and pumps the UI
 * dispatcher.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Providers.Cloud;

namespace Talrelix.Desktop.Tests;

/// <summary>The Talrelix Cloud jobs as the program joins them: the tray's usage item, the licence page's account, start-up sync.</summary>
public sealed class CloudJobsTests
{
    [AvaloniaFact]
    public async Task Published_quota_status_updates_the_tray_usage_item()
    {
        var cloud = new CloudDouble();
        using var application = new ApplicationViewModel(
            DesktopHarness.Unavailable<IWindowManager>(),
            DesktopHarness.Unavailable<IGlobalHotKeyCoordinator>(),
            new MemorySettingsStore(new RewriteSettings { AiProvider = new AiProviderSettings { ProviderId = AiProviderIds.TalrelixCloud } }),
            cloud,
            TimeProvider.System);

        await application.InitializeAsync();
        // The 10 can only come from the double's GetStatusAsync, so initialization must have asked
        // for the status.
        Assert.Equal(AppLocalizer.Format("Menu_CloudUsage", 10), application.CloudUsageMenuLabel);
        cloud.Publish(usagePercent: 42);
        // Runs the work queued on the UI dispatcher so the published 42 is applied before the
        // assertions.
        Dispatcher.UIThread.RunJobs();

        Assert.True(application.IsCloudUsageVisible);
        Assert.Equal(AppLocalizer.Format("Menu_CloudUsage", 42), application.CloudUsageMenuLabel);
        Assert.Equal(42, application.CloudUsagePercent);
        Assert.NotNull(application.CloudUsageMenuIcon);
    }

    [Fact]
    public async Task Licence_page_sign_in_reaches_the_signed_in_account()
    {
        await using var server = await CloudStandIn.StartAsync();
        using var cloud = new TalrelixCloudService(server.Client(), new MemorySecretStore(), DesktopHarness.Unavailable<ICloudStoreProofProvider>());
        // The same service object is passed for both cloud arguments. The access double requires
        // an account and OpenAI is the chosen provider, and the page is expected to offer sign-in
        // first.
        var licence = new LicenseSettingsViewModel(new DirectAccessDouble(), cloud, cloud, new MemorySettingsStore(new RewriteSettings { AiProvider = new AiProviderSettings { ProviderId = AiProviderIds.OpenAi } }));
        await licence.InitializeAsync();
        Assert.True(licence.ShowAccountSignIn);

        licence.AccountEmail = "ada@example.org";
        await licence.SendAccountSignInLinkCommand.ExecuteAsync(null);

        Assert.True(licence.IsAccountSignedIn);
        Assert.False(licence.ShowAccountSignIn);
        Assert.Equal(AppLocalizer.Format("Account_SignedInAs", "ada@example.org"), licence.SignedInAccountDescription);
        Assert.False(licence.HasCloudAccess);
    }

    /// <summary>
    /// Synchronization runs once for an active cloud subscription and not at all for an expired
    /// one. The double's sync fails with HttpRequestException, so the test passes only if
    /// SynchronizeSafelyAsync still completes.
    /// </summary>
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task Entitlement_sync_runs_with_store_cloud_access_and_never_throws(bool subscribed, int expectedCalls)
    {
        var cloud = new CloudDouble();
        using var services = new ServiceCollection().AddSingleton<ITalrelixCloudService>(cloud).BuildServiceProvider();
        // The two cases differ only in CloudSubscriptionState; the kind is Purchased and the other
        // fields are defaults or zero.
        var status = new AppAccessStatus(
            AppAccessKind.Purchased,
            default,
            default,
            TimeSpan.Zero,
            CloudSubscriptionState: subscribed ? CloudSubscriptionState.Active : CloudSubscriptionState.Expired);

        await TalrelixCloudSynchronization.SynchronizeSafelyAsync(services, status);

        Assert.Equal(expectedCalls, cloud.Synchronizations);
    }

    private sealed class CloudDouble : ITalrelixCloudService
    {
        public event EventHandler<TalrelixCloudQuotaStatus>? QuotaStatusChanged;

        public int Synchronizations { get; private set; }

        /// <summary>
        /// Raises QuotaStatusChanged synchronously on the calling thread with the given percentage.
        /// </summary>
        public void Publish(int usagePercent) => QuotaStatusChanged?.Invoke(this, Quota(usagePercent));

        public Task<TalrelixCloudQuotaStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Quota(10));

        /// <summary>
        /// Counts first, so a call is recorded even though its task is faulted with
        /// HttpRequestException rather than thrown.
        /// </summary>
        public Task<TalrelixCloudSyncResult> SynchronizeEntitlementsAsync(CancellationToken cancellationToken = default)
        {
            Synchronizations++;
            return Task.FromException<TalrelixCloudSyncResult>(new HttpRequestException("The cloud is unreachable."));
        }

        public Task<TalrelixCloudAccessStatus> GetAccessStatusAsync(CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<AiResponse> RewriteAsync(AiRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        /// <summary>
        /// Every status from this double differs only in its usage percentage.
        /// </summary>
        private static TalrelixCloudQuotaStatus Quota(int usagePercent) =>
            new(true, "active", false, null, usagePercent, "normal", false);
    }

    /// <summary>Direct distribution without a licence: an account is required and nothing is granted.</summary>
    private sealed class DirectAccessDouble : IAppAccessService
    {
        /// <summary>
        /// Returned by both status calls, so refreshing never changes the answer.
        /// </summary>
        private static readonly AppAccessStatus NoAccess =
            new(AppAccessKind.TrialNotStarted, default, default, TimeSpan.Zero, TrialHasStarted: false);

        public bool CanPurchase => true;
        public bool RequiresExplicitTrialActivation => true;
        public AppPurchaseChannel PurchaseChannel => AppPurchaseChannel.Direct;
        public bool RequiresAccount => true;
        public Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<AppStoreProduct>>([]);
        public Task<AppAccessStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(NoAccess);
        public Task<AppAccessStatus> RefreshStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(NoAccess);
        public Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AppPurchaseResult> StartTrialAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
