/*
 * Caches a Store entitlement snapshot with its last validation time, as camel-case JSON under a
 * fixed secret-store key. Only the timestamp is checked, never the snapshot. Saving with a default
 * timestamp throws. Loading returns null for a blank value, malformed JSON, a JSON null or a
 * default timestamp.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using System.Diagnostics;
using System.Text.Json;

namespace Talrelix.Infrastructure.Persistence;

/// <summary>
/// Stores the last validated Store entitlement evidence in the secure store.
/// </summary>
public sealed class StoreEntitlementCacheStore(ISecretStore secretStore)
{
    /// <summary>
    /// Listed in DebugLocalAppResetService.SecretKeys, so a debug reset deletes this cache.
    /// </summary>
    internal const string SecureEntitlementKey = "app-access/store-entitlements-v1";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public async Task<CachedStoreEntitlements?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await secretStore.GetAsync(SecureEntitlementKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var cached = JsonSerializer.Deserialize<CachedStoreEntitlements>(json, SerializerOptions);
            // A JSON object without lastValidatedAtUtc deserializes with the default timestamp and
            // is dropped here like a missing cache.
            return cached is not null && cached.LastValidatedAtUtc != default
                ? cached
                : null;
        }
        catch (JsonException exception)
        {
            Trace.TraceWarning(
                "The secure Store entitlement cache is invalid and will be ignored: {0}",
                exception.Message);
            return null;
        }
    }

    public Task SaveAsync(
        CachedStoreEntitlements cached,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cached);
        // Default DateTimeOffset is rejected because LoadAsync would discard such an entry as
        // absent.
        if (cached.LastValidatedAtUtc == default)
        {
            throw new ArgumentException("The Store validation time is required.", nameof(cached));
        }

        var serialized = JsonSerializer.Serialize(cached, SerializerOptions);
        return secretStore.SetAsync(SecureEntitlementKey, serialized, cancellationToken);
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        return secretStore.DeleteAsync(SecureEntitlementKey, cancellationToken);
    }

    public sealed record CachedStoreEntitlements(
        StoreEntitlementSnapshot Snapshot,
        DateTimeOffset LastValidatedAtUtc);
}
