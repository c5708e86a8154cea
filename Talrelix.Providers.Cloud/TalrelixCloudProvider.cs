using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Providers.Cloud;

/// <summary>
/// The "talrelix-cloud" AI provider: hands each request to the Talrelix Cloud rewrite service.
/// </summary>
public sealed class TalrelixCloudProvider(ITalrelixCloudService cloudService) : IAiProvider
{
    /// <inheritdoc />
    public string Id { get; } = "talrelix-cloud";

    /// <inheritdoc />
    public Task<AiResponse> ProcessAsync(AiRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return cloudService.RewriteAsync(request, cancellationToken);
    }
}
