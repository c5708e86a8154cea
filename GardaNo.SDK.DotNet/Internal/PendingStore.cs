/*
 * Holds pending request items and their retry schedule in memory, with a single-slot semaphore
 * that makes each operation run alone. Adding an item prunes the store by age and by total body
 * size. Reading returns a snapshot ordered from oldest to newest.
 */
using System.Text.Json;

namespace GardaNo.SDK.DotNet.Internal;

internal interface IPendingStore
{
    Task AddAsync(PendingItem item, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PendingItem>> ReadAllAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(PendingItem item, CancellationToken cancellationToken = default);
    Task RemoveAsync(string id, CancellationToken cancellationToken = default);
    Task CleanupAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

internal sealed record PendingItem(
    string Id,
    PendingItemType Type,
    string Path,
    DateTimeOffset CreatedAtUtc,
    int AttemptCount,
    DateTimeOffset NextAttemptAtUtc,
    byte[] Body,
    string? FileName = null,
    string? ContentType = null,
    JsonElement? Metadata = null,
    string? OccurredAt = null
)
{
    /// <summary>
    /// Returns a copy through `with` and leaves this instance unchanged, so the new state is only
    /// kept once it is passed to UpdateAsync.
    /// </summary>
    internal PendingItem WithRetry(int attemptCount, DateTimeOffset nextAttemptAtUtc) => this with
    {
        AttemptCount = attemptCount,
        NextAttemptAtUtc = nextAttemptAtUtc,
    };
}

internal sealed class MemoryPendingStore(GardaNoSettings settings) : IPendingStore
{
    /// <summary>
    /// Allows one holder at a time; CleanupUnsafe relies on its caller already holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, PendingItem> _items = [];

    public async Task AddAsync(PendingItem item, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The indexer replaces an item with the same Id instead of throwing on a duplicate.
            _items[item.Id] = item;
            CleanupUnsafe();
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<PendingItem>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // ToArray copies the items, so callers can iterate after the gate is released.
        try { return _items.Values.OrderBy(item => item.CreatedAtUtc).ToArray(); }
        finally { _gate.Release(); }
    }

    public async Task UpdateAsync(PendingItem item, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // An Id that is not present is ignored, so an item removed meanwhile is not added back.
        try { if (_items.ContainsKey(item.Id)) _items[item.Id] = item; }
        finally { _gate.Release(); }
    }

    public async Task RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { _items.Remove(id); }
        finally { _gate.Release(); }
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { CleanupUnsafe(); }
        finally { _gate.Release(); }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { _items.Clear(); }
        finally { _gate.Release(); }
    }

    private void CleanupUnsafe()
    {
        var cutoff = DateTimeOffset.UtcNow - settings.MaxPendingItemAge;
        var ordered = _items.Values.OrderBy(item => item.CreatedAtUtc).ToArray();
        // Summing as long keeps a large total from overflowing int.
        var size = ordered.Sum(item => (long)item.Body.Length);
        foreach (var item in ordered)
        {
            // Oldest items go first: any item older than the cutoff is dropped, and so is each
            // item while the total is over the limit. With a 100-byte limit and bodies of 60, 50
            // and 30 bytes, the total of 140 drops the 60-byte item, leaving 80 bytes.
            if (item.CreatedAtUtc >= cutoff && size <= settings.MaxPendingStorageBytes) continue;
            _items.Remove(item.Id);
            size -= item.Body.Length;
        }
    }
}
