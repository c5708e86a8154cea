/*
 * Every method checks its arguments, then cancellation, then throws
 * PlatformFeatureUnavailableException, so no call ever succeeds. Because of that order, a blank
 * argument gives ArgumentException ahead of cancellation or unavailability.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;

namespace Talrelix.Infrastructure.Platform;

/// <summary>
/// International-build secret storage policy: never save credentials locally.
/// </summary>
public sealed class UnavailableSecretStore : ISecretStore
{
    /// <inheritdoc />
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        ValidateKey(key);
        cancellationToken.ThrowIfCancellationRequested();
        // The method is not async, so the exception is thrown at the call itself instead of being
        // stored in a returned task.
        throw new PlatformFeatureUnavailableException("Secure secret storage");
    }

    /// <inheritdoc />
    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        ValidateKey(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        cancellationToken.ThrowIfCancellationRequested();
        throw new PlatformFeatureUnavailableException("Secure secret storage");
    }

    /// <inheritdoc />
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        ValidateKey(key);
        cancellationToken.ThrowIfCancellationRequested();
        throw new PlatformFeatureUnavailableException("Secure secret storage");
    }

    private static void ValidateKey(string key)
    {
        // Throws ArgumentNullException for null and ArgumentException for an empty or whitespace
        // key.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
    }
}
