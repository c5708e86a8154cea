using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;

namespace Talrelix.Infrastructure.Platform;

/// <summary>Text selection policy for builds without cross-application capture: always reports the feature as unavailable.</summary>
public sealed class UnavailableTextSelectionService : ITextSelectionService
{
    /// <inheritdoc />
    public Task<ITextSelectionSession> CaptureAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new PlatformFeatureUnavailableException("Cross-application text selection");
    }
}
