/*
 * Declares a single asynchronous operation that resets locally stored data.
 */
namespace Talrelix.Core.Abstractions;

public interface IDebugAppResetService
{
    Task ResetLocalDataAsync(CancellationToken cancellationToken = default);
}
