/*
 * Declares an availability flag, a start operation and an update check.
 */
namespace Talrelix.Core.Abstractions;

public interface ISelfUpdateService
{
    bool IsAvailable { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}
