/*
 * Stores the last important version shown to the user; the getter may return null.
 */
namespace Talrelix.Core.Abstractions;

public interface IAppUpdatePreferenceStore
{
    Task<string?> GetLastPresentedImportantVersionAsync(CancellationToken cancellationToken = default);
    Task SetLastPresentedImportantVersionAsync(string version, CancellationToken cancellationToken = default);
}
