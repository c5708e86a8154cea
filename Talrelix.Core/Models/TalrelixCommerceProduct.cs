/*
 * Immutable product record with display text, a formatted price and optional pricing details.
 */
namespace Talrelix.Core.Models;

/// <summary>
/// Omitted trailing arguments give an amount of zero, an empty currency and an unlocked checkout
/// currency.
/// </summary>
public sealed record TalrelixCommerceProduct(
    string ProductId,
    string DisplayName,
    string Description,
    string FormattedPrice,
    long AmountMinor = 0,
    string Currency = "",
    bool CheckoutCurrencyLocked = false);
