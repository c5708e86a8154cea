/*
 * Wraps another secret store with a cache of every read, including keys the inner store reports as
 * absent (null), and runs every read, write and delete one at a time behind a single async lock.
 * Writes and deletes go to the inner store first, then update the cache.
 * DeleteAndDisableWritesAsync turns off later writes, deletes the given keys, confirms each is
 * gone in the inner store, and caches them as absent. Dispose empties the cache and disposes the
 * lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Talrelix.Core.Abstractions;

namespace Talrelix.Infrastructure.Platform;

/// <summary>
/// Decorates a platform secret store with a process-local cache for startup reads and writes.
/// </summary>
public sealed class CachingSecretStore : ISecretStore, IDisposable
{
    private readonly ISecretStore _innerStore;
    /// <summary>
    /// Null values are cached too, so a missing key is fetched from the inner store only once.
    /// </summary>
    private readonly Dictionary<string, string?> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// A one-permit semaphore acts as an async lock, which allows awaiting inner-store calls while
    /// holding it, something a lock statement cannot do.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Once set, nothing in this class clears it.
    /// </summary>
    private bool _writesDisabled;

    /// <summary>
    /// Creates a cached decorator around a platform secret store.
    /// </summary>
    public CachingSecretStore(ISecretStore innerStore)
    {
        _innerStore = innerStore ?? throw new ArgumentNullException(nameof(innerStore));
    }

    /// <inheritdoc />
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A cached null counts as a hit, so a key already found missing returns null without
            // another inner-store call.
            if (_cache.TryGetValue(key, out var value))
            {
                return value;
            }

            value = await _innerStore.GetAsync(key, cancellationToken).ConfigureAwait(false);
            _cache[key] = value;
            return value;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checking under the lock means no write can slip in after DeleteAndDisableWritesAsync
            // has started.
            if (_writesDisabled)
            {
                throw new InvalidOperationException("Secure storage writes are disabled while local debug data is being reset.");
            }

            // The cache is updated only after the inner write succeeds, so a failed write leaves
            // the cache unchanged.
            await _innerStore.SetAsync(key, value, cancellationToken).ConfigureAwait(false);
            _cache[key] = value;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes secrets and prevents any re-creation before local data stops being accessible.
    /// </summary>
    /// <param name="keys">Secret keys to delete.</param>
    /// <param name="cancellationToken">Token that cancels waiting for the secret-store lock.</param>
    public async Task DeleteAndDisableWritesAsync(
        IEnumerable<string> keys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Keys are checked and deduplicated before the lock is taken, so bad input throws without
        // disabling writes; ["a", "a"] deletes "a" once, and ["a", " "] throws ArgumentException.
        var distinctKeys = keys
            .Select(key => string.IsNullOrWhiteSpace(key)
                ? throw new ArgumentException("Secret keys cannot be empty.", nameof(keys))
                : key)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Set before any delete, so writes stay disabled even if a later delete or check
            // throws.
            _writesDisabled = true;
            foreach (var key in distinctKeys)
            {
                await _innerStore.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
            }

            // Clearing every entry, not just the deleted keys, makes later reads of other keys go
            // back to the inner store.
            _cache.Clear();
            foreach (var key in distinctKeys)
            {
                // Verify against the OS store, not merely this decorator's cache.
                if (await _innerStore.GetAsync(key, cancellationToken).ConfigureAwait(false) is not null)
                {
                    throw new InvalidOperationException($"Secure storage key '{key}' could not be deleted.");
                }

                // Records the confirmed absence, so later GetAsync calls return null from the
                // cache.
                _cache[key] = null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _innerStore.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
            // Runs only if the inner delete succeeded; on failure the cached entry stays.
            _cache.Remove(key);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cache.Clear();
        _gate.Dispose();
    }
}
