/*
 * Contract for an identified AI backend that turns an AiRequest into an AiResponse.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IAiProvider
{
    string Id { get; }

    Task<AiResponse> ProcessAsync(AiRequest request, CancellationToken cancellationToken);
}
