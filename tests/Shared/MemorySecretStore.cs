using Talrelix.Core.Abstractions;

namespace Talrelix.Tests;

/// <summary>Secrets kept in memory for one test; a test may read or alter the entries directly.</summary>
internal sealed class MemorySecretStore : Dictionary<string, string>, ISecretStore
{
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        this[key] = value;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        Remove(key);
        return Task.CompletedTask;
    }
}
