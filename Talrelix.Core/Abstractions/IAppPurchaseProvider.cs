/*
 * Store-facing purchase source: it lists products, reports entitlements as a snapshot, buys,
 * restores purchases and opens subscription management.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IAppPurchaseProvider
{
    bool IsAvailable { get; }
    bool RequiresExplicitTrialActivation { get; }

    AppPurchaseChannel PurchaseChannel => AppPurchaseChannel.Store;
    bool RequiresAccount => false;
    /// <summary>
    /// By default it uses the store channel, needs no account and keeps cached entitlements when a
    /// refresh fails; a provider overrides these defaults to change that.
    /// </summary>
    bool RetainCachedEntitlementsOnRefreshFailure => true;

    Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default);
    Task<StoreEntitlementSnapshot> GetEntitlementsAsync(CancellationToken cancellationToken = default);
    Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default);
    Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default);
    Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default);
}
