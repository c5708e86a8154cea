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
