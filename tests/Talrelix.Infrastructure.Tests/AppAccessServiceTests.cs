/*
 * Exercises AppAccessService against an in-memory secret store, a trusted clock the tests set by
 * hand, and a cloud service whose access answer each test chooses. Every service built by
 * CreateService shares the same _secrets, _clock and _cloud, so a second instance reads the trial
 * state, entitlement cache and purchase records the first one wrote; this is how the tests check
 * that state outlives a restart. The cases cover the seven-day trial, a clock set back, tampered
 * or deleted trial state, paid purchase with restore and an offline fallback, an unpaid store, and
 * complimentary cloud access with an end time.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Infrastructure.Access;
using Talrelix.Infrastructure.Persistence;
using Talrelix.Stubs;

namespace Talrelix.Infrastructure.Tests;

public sealed class AppAccessServiceTests
{
    /// <summary>
    /// Fixed starting instant for the trusted clock; tests move time only by adding whole days to
    /// it, so the remaining-time assertions can be exact.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Holds the trial state, its integrity value, the entitlement cache and the purchase records
    /// under keys the service chooses, and is shared by every service a test creates.
    /// </summary>
    private readonly MemorySecretStore _secrets = new();
    /// <summary>
    /// The tests assign UtcNow to move trusted time forward or back between calls.
    /// </summary>
    private readonly TrustedClock _clock = new() { UtcNow = Start };
    /// <summary>
    /// While Access is null its GetAccessStatusAsync throws HttpRequestException, so tests that
    /// leave it unset get no cloud grant.
    /// </summary>
    private readonly AccessCloud _cloud = new();

    [Fact]
    public async Task Trial_starts_once_with_seven_days_and_then_expires()
    {
        var service = CreateService(new AppStoreStandIn());

        // No trial state has been written yet, so the first status has no access.
        var fresh = await service.GetStatusAsync();
        Assert.Equal(AppAccessKind.TrialNotStarted, fresh.Kind);
        Assert.False(fresh.HasAccess);

        var started = await service.StartTrialAsync();
        var trial = await service.GetStatusAsync();
        Assert.Equal(AppPurchaseResultKind.Purchased, started.Kind);
        Assert.Equal(AppAccessKind.Trial, trial.Kind);
        // The clock still reads Start, so the full seven days remain.
        Assert.Equal(TimeSpan.FromDays(7), trial.TrialRemaining);
        Assert.True(trial.HasAccess);

        // A second start is refused while a trial is already recorded.
        Assert.Equal(AppPurchaseResultKind.Failed, (await service.StartTrialAsync()).Kind);

        _clock.UtcNow = Start.AddDays(7);
        // Exactly seven days later a new service reading the shared secrets reports expiry, so the
        // end time comes from persisted state rather than the first instance's memory.
        var expired = await CreateService(new AppStoreStandIn()).RefreshStatusAsync();
        Assert.Equal(AppAccessKind.TrialExpired, expired.Kind);
        Assert.False(expired.HasAccess);
        // The stored expired trial still blocks a fresh start.
        Assert.Equal(AppPurchaseResultKind.Failed, (await service.StartTrialAsync()).Kind);
    }

    [Fact]
    public async Task Clock_set_back_does_not_extend_the_trial()
    {
        var service = CreateService(new AppStoreStandIn());
        await service.StartTrialAsync();

        _clock.UtcNow = Start.AddDays(5);
        // Reading status at day 5 lets the service note that time before the clock is rewound to
        // day 1.
        await service.GetStatusAsync();
        _clock.UtcNow = Start.AddDays(1);

        // Remaining time follows the latest time already seen and not the rewound clock: 7 − 5 = 2
        // days.
        Assert.Equal(TimeSpan.FromDays(2), (await service.GetStatusAsync()).TrialRemaining);
    }

    [Theory]
    [InlineData("resigned")]
    [InlineData("garbage")]
    [InlineData("state-deleted")]
    [InlineData("key-deleted")]
    public async Task Tampered_or_lost_trial_state_counts_as_expired(string tampering)
    {
        var service = CreateService(new AppStoreStandIn());
        await service.StartTrialAsync();
        // The resigned case treats this value as dot-separated parts and keeps only the one after
        // the first dot.
        var stored = _secrets[AppAccessService.TrialStateKey];
        switch (tampering)
        {
            case "resigned":
                // Builds a new first part from a JSON trial state with a much later start and
                // last-observed time, then pairs it with the old second part, so the two no longer
                // match.
                var earlier = Convert.ToBase64String("{\"startedAtUtc\":\"2099-01-01T00:00:00+00:00\",\"lastObservedAtUtc\":\"2099-01-01T00:00:00+00:00\"}"u8);
                _secrets[AppAccessService.TrialStateKey] = $"{earlier}.{stored.Split('.')[1]}";
                break;
            case "garbage":
                _secrets[AppAccessService.TrialStateKey] = "not a trial";
                break;
            case "state-deleted":
                // Losing the state entirely must not look like a fresh install that could start a
                // new trial.
                _secrets.Remove(AppAccessService.TrialStateKey);
                break;
            default:
                // Removing the integrity key leaves the state in place but unverifiable.
                _secrets.Remove(AppAccessService.TrialIntegrityKey);
                break;
        }

        var status = await service.GetStatusAsync();

        // Every form of tampering or loss reads as an expired trial and blocks a new
        // StartTrialAsync instead of granting seven fresh days.
        Assert.Equal(AppAccessKind.TrialExpired, status.Kind);
        Assert.False(status.HasAccess);
        Assert.Equal(AppPurchaseResultKind.Failed, (await service.StartTrialAsync()).Kind);
    }

    [Fact]
    public async Task Paid_purchase_unlocks_and_restore_and_cached_entitlements_keep_it()
    {
        // With IsPaid set, the test expects the store to approve the purchase.
        var store = new AppStoreStandIn { IsPaid = true };
        var service = CreateService(store);

        var result = await service.PurchaseAsync(AppPurchaseCatalog.StandardUnlockProductId);
        var purchased = await service.GetStatusAsync();

        Assert.Equal(AppPurchaseResultKind.Purchased, result.Kind);
        Assert.Equal(AppAccessKind.Purchased, purchased.Kind);
        Assert.True(purchased.HasAccess);
        // A new service over the same store and secrets restores the purchase.
        Assert.Equal(AppPurchaseResultKind.Purchased, (await CreateService(store).RestorePurchasesAsync()).Kind);

        // Every call to this store throws HttpRequestException, so the Purchased status here has
        // to come from the entitlements earlier services cached in _secrets.
        var offline = await CreateService(new UnreachableStore()).RefreshStatusAsync();
        Assert.Equal(AppAccessKind.Purchased, offline.Kind);
        Assert.Equal(AppPurchaseCatalog.StandardUnlockProductId, offline.PurchasedProductId);
    }

    [Fact]
    public async Task Unpaid_store_grants_nothing()
    {
        // IsPaid keeps its default here, and the test expects no purchase to be approved.
        var service = CreateService(new AppStoreStandIn());

        var purchase = await service.PurchaseAsync(AppPurchaseCatalog.SupporterUnlockProductId);
        var restore = await service.RestorePurchasesAsync();
        var status = await service.RefreshStatusAsync();

        Assert.Equal(AppPurchaseResultKind.Failed, purchase.Kind);
        Assert.Equal(AppPurchaseResultKind.NotFound, restore.Kind);
        // A failed purchase and restore do not start the trial either.
        Assert.Equal(AppAccessKind.TrialNotStarted, status.Kind);
        Assert.False(status.HasAccess);
    }

    [Fact]
    public async Task Server_allowance_gives_complimentary_access_until_it_ends()
    {
        // The cloud grants complimentary access ending thirty days after Start.
        _cloud.Access = new TalrelixCloudAccessStatus(
            Guid.NewGuid(), TalrelixCloudAccessSources.Complimentary, true, true, Start.AddDays(30));
        var service = CreateService(new AppStoreStandIn());

        var status = await service.RefreshStatusAsync();
        Assert.Equal(AppAccessKind.Complimentary, status.Kind);
        Assert.True(status.HasCloudAccess);

        _clock.UtcNow = Start.AddDays(31);
        // After the allowance's end time the status no longer grants access.
        Assert.False((await service.GetStatusAsync()).HasAccess);
    }

    /// <summary>
    /// All dependencies except the purchase provider are shared fields or stores over _secrets, so
    /// services differ only in which store they are handed.
    /// </summary>
    private AppAccessService CreateService(IAppPurchaseProvider store) => new(
        _secrets,
        new StoreEntitlementCacheStore(_secrets),
        new PurchaseEntitlementStore(_secrets),
        store,
        _cloud,
        new UnusedCommerce(),
        _clock,
        TimeProvider.System,
        isDirect: false);

    /// <summary>
    /// Returns whatever UtcNow holds; its type also allows null.
    /// </summary>
    private sealed class TrustedClock : ITrustedTimeProvider
    {
        public DateTimeOffset? UtcNow { get; set; }

        public Task<DateTimeOffset?> GetUtcNowAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(UtcNow);
    }

    /// <summary>
    /// Reports itself available but throws HttpRequestException from every call, which the offline
    /// fallback test relies on.
    /// </summary>
    private sealed class UnreachableStore : IAppPurchaseProvider
    {
        public bool IsAvailable => true;
        public bool RequiresExplicitTrialActivation => true;
        public Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<StoreEntitlementSnapshot> GetEntitlementsAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
        public Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default) => throw new HttpRequestException();
    }

    private sealed class AccessCloud : ITalrelixCloudService
    {
        public TalrelixCloudAccessStatus? Access { get; set; }

        /// <summary>
        /// Subscriptions are ignored, so the event never fires.
        /// </summary>
        public event EventHandler<TalrelixCloudQuotaStatus>? QuotaStatusChanged { add { } remove { } }

        public Task<TalrelixCloudAccessStatus> GetAccessStatusAsync(CancellationToken cancellationToken = default) =>
            Access is null ? throw new HttpRequestException() : Task.FromResult(Access);

        public Task<TalrelixCloudSyncResult> SynchronizeEntitlementsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixCloudQuotaStatus> GetStatusAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AiResponse> RewriteAsync(AiRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Any call into this commerce service throws NotSupportedException.
    /// </summary>
    private sealed class UnusedCommerce : ITalrelixCommerceService
    {
        public Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixAccountStatus> GetAccountAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixSignInChallenge> BeginSignInAsync(string email, string locale, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixSignInStatus> GetSignInStatusAsync(Guid challengeId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task SignOutAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<TalrelixCommerceProduct>> GetCommerceProductsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixLicenseLease?> GetLicenseLeaseAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixTrialActivation> StartCommerceTrialAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixCheckoutSession> StartCheckoutAsync(string productId, string locale, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TalrelixCheckoutStatus> GetCheckoutStatusAsync(Guid attemptId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<Uri?> CreateBillingPortalAsync(string locale, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
