/*
 * Declares async get, set and delete of string secrets by key; GetAsync's result is nullable.
 */
namespace Talrelix.Core.Abstractions;

public interface ISecretStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
