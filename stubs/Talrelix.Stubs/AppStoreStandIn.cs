// Stands in for the platform app store (Mac App Store / Microsoft Store billing), which this build
// cannot reach. It lists the catalog's products and answers unpaid: purchases do not complete,
// restore finds nothing and entitlements stay empty. Only test code can set it to paid.
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Stubs;

/// <summary>
/// An <see cref="IAppPurchaseProvider"/> over an app store that takes no payment.
/// </summary>
public sealed class AppStoreStandIn : IAppPurchaseProvider
{
    private readonly Dictionary<string, DateTimeOffset> _owned = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public bool IsAvailable => true;

    public bool RequiresExplicitTrialActivation => true;

    /// <summary>
    /// Whether purchases complete. Reachable from the test assemblies only.
    /// </summary>
    internal bool IsPaid { get; set; }

    public Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<AppStoreProduct> products = AppPurchaseCatalog.PurchasableProductIds
            .Select(productId => new AppStoreProduct(productId, string.Empty, string.Empty, string.Empty))
            .ToArray();
        return Task.FromResult(products);
    }

    public Task<StoreEntitlementSnapshot> GetEntitlementsAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var unlock = new[] { AppPurchaseCatalog.SupporterUnlockProductId, AppPurchaseCatalog.StandardUnlockProductId }
                .FirstOrDefault(_owned.ContainsKey);
            var subscribed = _owned.TryGetValue(AppPurchaseCatalog.CloudSubscriptionProductId, out var subscribedAt);
            return Task.FromResult(new StoreEntitlementSnapshot(
                null,
                unlock,
                subscribed ? CloudSubscriptionState.Active : CloudSubscriptionState.Missing,
                subscribed ? subscribedAt.AddMonths(1) : null));
        }
    }

    public Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (!IsPaid || !AppPurchaseCatalog.PurchasableProductIds.Contains(productId))
            {
                return Task.FromResult(AppPurchaseResult.Failed(productId, AppLocalizer.Get("License_PurchaseFailed")));
            }

            var purchasedAt = DateTimeOffset.UtcNow;
            _owned[productId] = purchasedAt;
            return Task.FromResult(AppPurchaseResult.Purchased(productId, purchasedAt));
        }
    }

    public async Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default)
    {
        var entitlements = await GetEntitlementsAsync(cancellationToken).ConfigureAwait(false);
        return entitlements.HasPermanentUnlock
            ? AppPurchaseResult.Purchased(entitlements.PermanentUnlockProductId!)
            : AppPurchaseResult.NotFound();
    }

    public Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default)
    {
        // No store account exists to manage.
        return Task.CompletedTask;
    }
}
