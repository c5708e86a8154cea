using System.Diagnostics;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Opens a URI with the handler the desktop has registered for its scheme (browser, store, mail).
/// </summary>
public sealed class ExternalUriLauncher : IExternalUriLauncher
{
    public Task OpenAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        cancellationToken.ThrowIfCancellationRequested();

        using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        return Task.CompletedTask;
    }
}
