/*
 * Opens an external URI asynchronously, with optional cancellation through the token.
 */
namespace Talrelix.Desktop.Services;

public interface IExternalUriLauncher
{
    Task OpenAsync(Uri uri, CancellationToken cancellationToken = default);
}
