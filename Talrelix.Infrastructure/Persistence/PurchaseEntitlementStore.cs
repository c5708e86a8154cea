/*
 * Saves and loads one purchase record, a product id with its last validation time, as camel-case
 * JSON under a fixed secret-store key. SaveAsync throws for a product outside
 * AppPurchaseCatalog.UnlockingProductIds or a default timestamp. LoadAsync applies the same two
 * checks, but returns null on failure, and also for a blank value or malformed JSON.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using System.Diagnostics;
using System.Text.Json;

namespace Talrelix.Infrastructure.Persistence;

/// <summary>
/// Stores the only local purchase fact Talrelix may persist.
/// </summary>
public sealed class PurchaseEntitlementStore(ISecretStore secretStore)
{
    /// <summary>
    /// Same string as in DebugLocalAppResetService.SecretKeys. Changing one without the other
    /// leaves this entry behind after a reset.
    /// </summary>
    internal const string SecureEntitlementKey = "app-access/purchase-entitlement-v1";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public async Task<PurchaseEntitlement?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await secretStore.GetAsync(SecureEntitlementKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var entitlement = JsonSerializer.Deserialize<PurchaseEntitlement>(json, SerializerOptions);
            // The property pattern also rejects a null result. A timestamp missing from the JSON
            // deserializes to default and fails the second check.
            return entitlement is
            {
                ProductId: var productId,
                LastValidatedAtUtc: var lastValidatedAt
            } && AppPurchaseCatalog.UnlockingProductIds.Contains(productId)
              && lastValidatedAt != default
                ? entitlement
                : null;
        }
        catch (JsonException exception)
        {
            Trace.TraceWarning(
                "The secure purchase entitlement is invalid and will be ignored: {0}",
                exception.Message);
            return null;
        }
    }

    public Task SaveAsync(
        PurchaseEntitlement entitlement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entitlement);

        if (!AppPurchaseCatalog.UnlockingProductIds.Contains(entitlement.ProductId))
        {
            // The rejected product id travels as the exception's actual value.
            throw new ArgumentOutOfRangeException(
                nameof(entitlement),
                entitlement.ProductId,
                "The product does not unlock Talrelix.");
        }

        if (entitlement.LastValidatedAtUtc == default)
        {
            throw new ArgumentException(
                "The entitlement validation time is required.",
                nameof(entitlement));
        }

        var serialized = JsonSerializer.Serialize(entitlement, SerializerOptions);
        return secretStore.SetAsync(SecureEntitlementKey, serialized, cancellationToken);
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        return secretStore.DeleteAsync(SecureEntitlementKey, cancellationToken);
    }

    public sealed record PurchaseEntitlement(
        string ProductId,
        DateTimeOffset LastValidatedAtUtc);
}
