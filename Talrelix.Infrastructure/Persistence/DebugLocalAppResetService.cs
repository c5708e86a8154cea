/*
 * Clears local state in a fixed order: the secret-store entries named in SecretKeys are removed
 * first, then the settings directory is deleted recursively. The call fails if that directory
 * still exists afterwards.
 */
using System.IO;
using Talrelix.Core.Abstractions;
using Talrelix.Infrastructure.Platform;

namespace Talrelix.Infrastructure.Persistence;

/// <summary>
/// Removes local files and credentials that make the desktop application stateful.
/// </summary>
public sealed class DebugLocalAppResetService(
    IAppPaths appPaths,
    CachingSecretStore secretStore) : IDebugAppResetService
{
    /// <summary>
    /// Each entry must equal the key its store writes under. The purchase and Store entitlement
    /// keys match the constants in PurchaseEntitlementStore and StoreEntitlementCacheStore.
    /// </summary>
    internal static readonly IReadOnlyList<string> SecretKeys =
    [
        "app-access/trial-state-v1",
        "app-access/trial-integrity-key-v1",
        "app-access/store-entitlements-v1",
        "app-access/purchase-entitlement-v1",
        "talrelix-cloud/installation-id-v1",
        "talrelix-cloud/installation-token-v1",
        "talrelix-commerce/license-lease-v1",
        "talrelix-commerce/license-account-id-v1",
        "openai/api-key"
    ];

    private readonly IAppPaths appPaths = appPaths;
    private readonly CachingSecretStore secretStore = secretStore;

    public async Task ResetLocalDataAsync(CancellationToken cancellationToken = default)
    {
        await secretStore.DeleteAndDisableWritesAsync(SecretKeys, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (Directory.Exists(appPaths.SettingsDirectory))
        {
            Directory.Delete(appPaths.SettingsDirectory, recursive: true);
        }

        // A directory still present after the delete raises IOException, so callers never see
        // success while it remains.
        if (Directory.Exists(appPaths.SettingsDirectory))
        {
            throw new IOException($"Local data directory '{appPaths.SettingsDirectory}' could not be deleted.");
        }
    }
}
