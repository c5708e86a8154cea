// Stand-in for the native updater program that a directly distributed build starts beside itself
// (it checks for, downloads and installs new versions), which this build has not.
// It is available; starting it and a manual check complete at once, finding nothing to install.
using System.Diagnostics;
using Talrelix.Core.Abstractions;

namespace Talrelix.Stubs;

public sealed class StandInSelfUpdateService : ISelfUpdateService
{
    public bool IsAvailable => true;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Trace.TraceInformation("Native updater started (stand-in).");
        return Task.CompletedTask;
    }

    public Task CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Trace.TraceInformation("Manual update check completed (stand-in): no update.");
        return Task.CompletedTask;
    }
}
