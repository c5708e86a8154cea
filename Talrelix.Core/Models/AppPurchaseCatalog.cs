namespace Talrelix.Core.Models;

/// <summary>
/// Defines product identifiers and their entitlement semantics.
/// </summary>
public static class AppPurchaseCatalog
{
    public const string TrialProductId = "trial_7_days_v2";

    public const string StandardUnlockProductId = "full_unlock";

    public const string SupporterUnlockProductId = "full_unlock_supporter";

    public const string CloudSubscriptionProductId = "rewrite.cloud.monthly";

    public const string CloudTopUpProductId = "rewrite.cloud.topup";

    public static IReadOnlySet<string> PurchasableProductIds { get; } = new HashSet<string>(
    [
        TrialProductId,
        StandardUnlockProductId,
        SupporterUnlockProductId,
        CloudSubscriptionProductId,
        CloudTopUpProductId
    ], StringComparer.Ordinal);

    public static IReadOnlySet<string> UnlockingProductIds { get; } = new HashSet<string>(
    [
        StandardUnlockProductId,
        SupporterUnlockProductId
    ], StringComparer.Ordinal);

    /// <summary>
    /// Products that are allowed to influence Cloud Access entitlement state.
    /// The list is kept explicitly so that unrelated non-consumable products
    /// are not mistaken for a cloud entitlement.
    /// </summary>
    public static IReadOnlySet<string> CloudProductIds { get; } = new HashSet<string>(
    [
        TrialProductId,
        CloudSubscriptionProductId,
        CloudTopUpProductId
    ], StringComparer.Ordinal);
}
