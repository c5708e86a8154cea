using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Talrelix.StandInServer;

namespace Talrelix.Tests;

/// <summary>The stand-in server's Talrelix Cloud routes, hosted in the test on a free 127.0.0.1 port.</summary>
internal sealed class CloudStandIn(WebApplication app) : IAsyncDisposable
{
    public static async Task<CloudStandIn> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port. The real address is read back from app.Urls
        // once StartAsync has bound it.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapTalrelixCloud();
        await app.StartAsync();
        return new CloudStandIn(app);
    }

    /// <summary>
    /// The trailing "/" makes relative request paths append to the base. Each call gives a new
    /// HttpClient, which the caller disposes.
    /// </summary>
    public HttpClient Client() => new() { BaseAddress = new Uri(app.Urls.First() + "/") };

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
