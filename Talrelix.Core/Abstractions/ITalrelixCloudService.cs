/*
 * Declares the cloud service contract: access status, entitlement synchronization, quota status
 * and AI rewriting, with an event that carries updated quota status to subscribers.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface ITalrelixCloudService
{
    event EventHandler<TalrelixCloudQuotaStatus>? QuotaStatusChanged;

    Task<TalrelixCloudAccessStatus> GetAccessStatusAsync(CancellationToken cancellationToken = default);

    Task<TalrelixCloudSyncResult> SynchronizeEntitlementsAsync(
        CancellationToken cancellationToken = default);

    Task<TalrelixCloudQuotaStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<AiResponse> RewriteAsync(AiRequest request, CancellationToken cancellationToken = default);
}
