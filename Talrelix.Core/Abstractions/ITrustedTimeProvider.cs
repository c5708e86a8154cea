/*
 * Declares an async UTC time lookup whose nullable result allows no value.
 */
namespace Talrelix.Core.Abstractions;

public interface ITrustedTimeProvider
{
    Task<DateTimeOffset?> GetUtcNowAsync(CancellationToken cancellationToken = default);
}
