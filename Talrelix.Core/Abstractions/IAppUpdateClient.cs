/*
 * Fetches the update manifest published for a given platform.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IAppUpdateClient
{
    Task<AppUpdateManifest> GetManifestAsync(
        AppUpdatePlatform platform,
        CancellationToken cancellationToken = default);
}
