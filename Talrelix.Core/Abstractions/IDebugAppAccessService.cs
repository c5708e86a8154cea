/*
 * Declares two asynchronous operations for granting local access and supporter access.
 */
namespace Talrelix.Core.Abstractions;

public interface IDebugAppAccessService
{
    Task GrantLocalAccessAsync(CancellationToken cancellationToken = default);

    Task GrantSupporterAccessAsync(CancellationToken cancellationToken = default);
}
