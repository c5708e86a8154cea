/*
 * Registers the SDK with Microsoft dependency injection. The caller's configure delegate runs
 * once, at registration time, on a fresh options object, and that same instance is both registered
 * and captured for the client factory. Each feature client is a singleton read from the one shared
 * client's properties.
 */
using Microsoft.Extensions.DependencyInjection;

namespace GardaNo.SDK.DotNet;

public static class GardaNoServiceCollectionExtensions
{
    public static IServiceCollection AddGardaNo(
        this IServiceCollection services,
        Action<GardaNoOptions> configure,
        HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        var options = new GardaNoOptions();
        configure(options);
        services.AddSingleton(options);
        // The container runs this factory only when the client is first resolved, using the
        // captured options and optional HttpClient.
        services.AddSingleton(_ => GardaNoClient.Initialize(options, httpClient));
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Telemetry);
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Crashes);
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Feedback);
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Like);
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Surveys);
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Uploads);
        services.AddSingleton(provider => provider.GetRequiredService<GardaNoClient>().Logs);
        return services;
    }
}
