/*
 * Immutable view of store entitlements, with derived checks for a permanent unlock and an active
 * cloud subscription.
 */
namespace Talrelix.Core.Models;

public sealed record StoreEntitlementSnapshot(
	DateTimeOffset? TrialStartedAtUtc,
	string? PermanentUnlockProductId,
	CloudSubscriptionState CloudSubscriptionState,
	DateTimeOffset? CloudSubscriptionEndsAtUtc,
	DateTimeOffset? TrialEndsAtUtc = null)
{
	/// <summary>
	/// A null product ID is looked up as an empty string.
	/// </summary>
	public bool HasPermanentUnlock => AppPurchaseCatalog.UnlockingProductIds.Contains(
		PermanentUnlockProductId ?? string.Empty);

	/// <summary>
	/// Active or Canceling counts only until the end date, and a missing end date means not active.
	/// For example, Canceling ending tomorrow is active today.
	/// </summary>
	public bool HasActiveCloudSubscription(DateTimeOffset nowUtc)
		=> CloudSubscriptionState is CloudSubscriptionState.Active or CloudSubscriptionState.Canceling
			&& CloudSubscriptionEndsAtUtc is not null
			&& CloudSubscriptionEndsAtUtc.Value > nowUtc;

	public static StoreEntitlementSnapshot Empty { get; } = new(null, null, CloudSubscriptionState.Missing, null);
}
