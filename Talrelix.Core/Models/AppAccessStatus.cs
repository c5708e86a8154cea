namespace Talrelix.Core.Models;

/// <summary>
/// Represents the user's current trial/purchase entitlement state.
/// </summary>
public sealed record AppAccessStatus
{
    public AppAccessStatus(
        AppAccessKind Kind,
        DateTimeOffset TrialStartedAtUtc,
        DateTimeOffset TrialEndsAtUtc,
        TimeSpan TrialRemaining,
        string? PurchasedProductId = null,
        CloudSubscriptionState CloudSubscriptionState = CloudSubscriptionState.Missing,
        DateTimeOffset? CloudSubscriptionEndsAtUtc = null,
        bool HasComplimentaryCloudAccess = false,
        DateTimeOffset? ComplimentaryAccessEndsAtUtc = null,
        bool TrialHasStarted = true)
    {
        this.Kind = Kind;
        this.TrialStartedAtUtc = TrialStartedAtUtc;
        this.TrialEndsAtUtc = TrialEndsAtUtc;
        this.TrialRemaining = TrialRemaining;
        this.PurchasedProductId = PurchasedProductId;
        this.CloudSubscriptionState = CloudSubscriptionState;
        this.CloudSubscriptionEndsAtUtc = CloudSubscriptionEndsAtUtc;
        this.HasComplimentaryCloudAccess = HasComplimentaryCloudAccess;
        this.ComplimentaryAccessEndsAtUtc = ComplimentaryAccessEndsAtUtc;
        this.TrialHasStarted = TrialHasStarted;
    }

    public AppAccessKind Kind { get; init; }

    public DateTimeOffset TrialStartedAtUtc { get; init; }

    public DateTimeOffset TrialEndsAtUtc { get; init; }

    public TimeSpan TrialRemaining { get; init; }

    /// <summary>
    /// Product ID that unlocked the app. Null while still on trial or expired.
    /// </summary>
    public string? PurchasedProductId { get; init; }

    /// <summary>
    /// Store-backed monthly subscription state. Do not persist this value locally.
    /// </summary>
    public CloudSubscriptionState CloudSubscriptionState { get; init; }

    /// <summary>
    /// The end of the current verified billing term, not the number of days until autorenewal.
    /// </summary>
    public DateTimeOffset? CloudSubscriptionEndsAtUtc { get; init; }

    /// <summary>
    /// Indicates a server-owned allowance that is not part of the local StoreKit state.
    /// </summary>
    public bool HasComplimentaryCloudAccess { get; init; }

    /// <summary>
    /// The end of a server-owned allowance. Null means no time limit is known locally.
    /// </summary>
    public DateTimeOffset? ComplimentaryAccessEndsAtUtc { get; init; }

    /// <summary>
    /// Indicates whether the seven-day Cloud Access clock has been anchored.
    /// </summary>
    public bool TrialHasStarted { get; init; }

    public bool HasStartedTrial => TrialHasStarted && Kind != AppAccessKind.TrialNotStarted;

    public bool IsTrialActive => HasStartedTrial && Kind == AppAccessKind.Trial;

    public bool IsTrialExpired => HasStartedTrial && Kind == AppAccessKind.TrialExpired;

    public bool HasPermanentUnlock => AppPurchaseCatalog.UnlockingProductIds.Contains(PurchasedProductId ?? string.Empty);

    public bool HasActiveCloudSubscription =>
        CloudSubscriptionState is CloudSubscriptionState.Active or CloudSubscriptionState.Canceling;

    public bool HasActiveCloudTrial => HasStartedTrial && TrialRemaining > TimeSpan.Zero;

    public bool HasStoreCloudAccess => HasActiveCloudTrial || HasActiveCloudSubscription;

    public bool HasAccess => Kind is AppAccessKind.Trial or AppAccessKind.Purchased
        or AppAccessKind.PurchasedSupporter
        or AppAccessKind.Complimentary;

    public bool HasCloudAccess => HasStoreCloudAccess || HasComplimentaryCloudAccess;

    public void Deconstruct(
        out AppAccessKind Kind,
        out DateTimeOffset TrialStartedAtUtc,
        out DateTimeOffset TrialEndsAtUtc,
        out TimeSpan TrialRemaining,
        out string? PurchasedProductId,
        out CloudSubscriptionState CloudSubscriptionState,
        out DateTimeOffset? CloudSubscriptionEndsAtUtc,
        out bool HasComplimentaryCloudAccess,
        out DateTimeOffset? ComplimentaryAccessEndsAtUtc,
        out bool TrialHasStarted)
    {
        Kind = this.Kind;
        TrialStartedAtUtc = this.TrialStartedAtUtc;
        TrialEndsAtUtc = this.TrialEndsAtUtc;
        TrialRemaining = this.TrialRemaining;
        PurchasedProductId = this.PurchasedProductId;
        CloudSubscriptionState = this.CloudSubscriptionState;
        CloudSubscriptionEndsAtUtc = this.CloudSubscriptionEndsAtUtc;
        HasComplimentaryCloudAccess = this.HasComplimentaryCloudAccess;
        ComplimentaryAccessEndsAtUtc = this.ComplimentaryAccessEndsAtUtc;
        TrialHasStarted = this.TrialHasStarted;
    }
}
