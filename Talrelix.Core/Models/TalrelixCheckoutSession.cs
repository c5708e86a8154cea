/*
 * Immutable value record holding a checkout attempt's identifier, URI and expiry.
 */
namespace Talrelix.Core.Models;

public sealed record TalrelixCheckoutSession(
    Guid AttemptId,
    Uri CheckoutUri,
    DateTimeOffset ExpiresAt);
