// Stand-in for the store receipts (App Store signed transactions, Microsoft Store collection and purchase keys)
// that TalrelixCloudService sends to claim store purchases, which this build has not.
// Its platform is Unavailable, so the service skips store entitlement synchronization.
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Stubs;

public sealed class StandInCloudStoreProofProvider : ICloudStoreProofProvider
{
    public CloudStorePlatform Platform => CloudStorePlatform.Unavailable;

    public Task<StoreCloudProof> CreateProofAsync(
        MicrosoftStoreServiceTickets? microsoftServiceTickets,
        CancellationToken cancellationToken = default)
    {
        throw new PlatformNotSupportedException("No store receipts are available on this platform.");
    }

    public Task CompletePendingTopUpsAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
