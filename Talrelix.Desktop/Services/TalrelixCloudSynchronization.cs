using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Hands the store's Cloud Access entitlements (trial or subscription) on to Talrelix Cloud,
/// so the cloud grants what the store has sold. A failure is only traced: start-up and the
/// settings window must never fail because the cloud cannot be reached.
/// </summary>
internal static class TalrelixCloudSynchronization
{
    public static async Task SynchronizeSafelyAsync(IServiceProvider services, AppAccessStatus status)
    {
        if (!status.HasStoreCloudAccess)
        {
            return;
        }

        try
        {
            await services.GetRequiredService<ITalrelixCloudService>()
                .SynchronizeEntitlementsAsync()
                .ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Talrelix Cloud entitlements could not be synchronized: {0}", exception.Message);
        }
    }
}
