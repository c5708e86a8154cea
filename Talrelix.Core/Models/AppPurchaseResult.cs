/*
 * Carries the outcome of one store purchase attempt as an immutable record: a result kind plus an
 * optional product id, error text, purchase time, access end time and a deferred cloud
 * synchronization flag. The static factories build the common shapes for each kind, so callers
 * need not name optional fields. Deconstruct splits a result into variables in the same order as
 * the constructor parameters.
 */
namespace Talrelix.Core.Models;

public sealed record AppPurchaseResult
{
    public AppPurchaseResult(
        AppPurchaseResultKind Kind,
        string? ProductId = null,
        string? ErrorMessage = null,
        DateTimeOffset? PurchasedAtUtc = null,
        DateTimeOffset? AccessEndsAtUtc = null,
        bool CloudSynchronizationDeferred = false)
    {
        this.Kind = Kind;
        this.ProductId = ProductId;
        this.ErrorMessage = ErrorMessage;
        this.PurchasedAtUtc = PurchasedAtUtc;
        this.AccessEndsAtUtc = AccessEndsAtUtc;
        this.CloudSynchronizationDeferred = CloudSynchronizationDeferred;
    }

    public AppPurchaseResultKind Kind { get; init; }

    public string? ProductId { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTimeOffset? PurchasedAtUtc { get; init; }

    public DateTimeOffset? AccessEndsAtUtc { get; init; }

    public bool CloudSynchronizationDeferred { get; init; }

    /// <summary>
    /// This is the only factory that sets the two timestamps, and both stay null unless passed in.
    /// No factory sets CloudSynchronizationDeferred, so it is false unless a caller sets it through
    /// the constructor or a with expression.
    /// </summary>
    public static AppPurchaseResult Purchased(
        string productId,
        DateTimeOffset? purchasedAtUtc = null,
        DateTimeOffset? accessEndsAtUtc = null) =>
        new(AppPurchaseResultKind.Purchased, productId, PurchasedAtUtc: purchasedAtUtc, AccessEndsAtUtc: accessEndsAtUtc);

    public static AppPurchaseResult Cancelled(string productId) =>
        new(AppPurchaseResultKind.Cancelled, productId);

    public static AppPurchaseResult Pending(string productId) =>
        new(AppPurchaseResultKind.Pending, productId);

    /// <summary>
    /// NotFound carries no product id and no message, so both are null for this kind.
    /// </summary>
    public static AppPurchaseResult NotFound() =>
        new(AppPurchaseResultKind.NotFound);

    /// <summary>
    /// The arguments are positional, so errorMessage goes into ErrorMessage, the third constructor
    /// parameter.
    /// </summary>
    public static AppPurchaseResult Failed(string productId, string errorMessage) =>
        new(AppPurchaseResultKind.Failed, productId, errorMessage);

    /// <summary>
    /// Unlike Failed, this result has no product id, and its message may be null.
    /// </summary>
    public static AppPurchaseResult Unavailable(string? errorMessage = null) =>
        new(AppPurchaseResultKind.Unavailable, ErrorMessage: errorMessage);

    public void Deconstruct(
        out AppPurchaseResultKind Kind,
        out string? ProductId,
        out string? ErrorMessage,
        out DateTimeOffset? PurchasedAtUtc,
        out DateTimeOffset? AccessEndsAtUtc,
        out bool CloudSynchronizationDeferred)
    {
        Kind = this.Kind;
        ProductId = this.ProductId;
        ErrorMessage = this.ErrorMessage;
        PurchasedAtUtc = this.PurchasedAtUtc;
        AccessEndsAtUtc = this.AccessEndsAtUtc;
        CloudSynchronizationDeferred = this.CloudSynchronizationDeferred;
    }
}
