/*
 * Contract the app uses for access rights: list products, read or refresh status, buy a product,
 * start a trial, restore purchases and open subscription management.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IAppAccessService
{
    bool CanPurchase { get; }
    bool RequiresExplicitTrialActivation { get; }

    /// <summary>
    /// These are default members, so an implementation that does not override them reports the
    /// store channel and no account requirement.
    /// </summary>
    AppPurchaseChannel PurchaseChannel => AppPurchaseChannel.Store;
    bool RequiresAccount => false;

    Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default);
    Task<AppAccessStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<AppAccessStatus> RefreshStatusAsync(CancellationToken cancellationToken = default);
    Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default);
    Task<AppPurchaseResult> StartTrialAsync(CancellationToken cancellationToken = default);
    Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default);
    Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default);
}
