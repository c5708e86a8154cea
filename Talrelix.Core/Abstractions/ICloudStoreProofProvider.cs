/*
 * Declares the contract for a store-specific service that builds a cloud store proof and completes
 * pending top-ups.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface ICloudStoreProofProvider
{
    CloudStorePlatform Platform { get; }

    Task<StoreCloudProof> CreateProofAsync(
        MicrosoftStoreServiceTickets? microsoftServiceTickets,
        CancellationToken cancellationToken = default);

    Task CompletePendingTopUpsAsync(CancellationToken cancellationToken = default);
}
