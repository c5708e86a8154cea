/*
 * Registers the OpenAI and LM Studio providers as singletons in the service container. Each
 * provider gets its own HttpClient, and the settings and secret stores come from the container.
 * Each provider is registered once as its concrete type and once more as IAiProvider. Both
 * IAiProvider registrations forward to the concrete singleton, so resolving all IAiProvider
 * services yields the same two instances used elsewhere. The environment variable
 * TALRELIX_OPENAI_BASE_URL, when set, replaces OpenAI's packaged base address.
 */
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;

namespace Talrelix.Providers.OpenAI.DependencyInjection;

/// <summary>
/// Registers AI providers embedded in Talrelix.
/// </summary>
public static class ServiceCollectionExtensions
{
    private const string OpenAiBaseUrlVariable = "TALRELIX_OPENAI_BASE_URL";

    /// <summary>
    /// Adds AI provider implementations; providers also require an <see cref="ISecretStore"/> and <see cref="ISettingsStore"/>.
    /// </summary>
    public static IServiceCollection AddRewriteAiProviders(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<OpenAiProvider>(serviceProvider =>
            new OpenAiProvider(
                new HttpClient
                {
                    BaseAddress = new Uri(
                        Environment.GetEnvironmentVariable(OpenAiBaseUrlVariable) is { Length: > 0 } baseUrl
                            ? baseUrl.TrimEnd('/') + "/"
                            : "https://api.openai.com/v1/"),
                    Timeout = TimeSpan.FromSeconds(60)
                },
                serviceProvider.GetRequiredService<ISettingsStore>(),
                serviceProvider.GetRequiredService<ISecretStore>()));
        services.AddSingleton<IAiProvider>(serviceProvider => serviceProvider.GetRequiredService<OpenAiProvider>());
        // No base address is set, because LmStudioProvider builds absolute URLs from the endpoint
        // in the settings. The five-minute timeout gives locally hosted models room to finish.
        services.AddSingleton<LmStudioProvider>(serviceProvider =>
            new LmStudioProvider(
                new HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(5)
                },
                serviceProvider.GetRequiredService<ISettingsStore>()));
        // AddSingleton appends rather than replaces, so this second IAiProvider registration sits
        // alongside the OpenAI one.
        services.AddSingleton<IAiProvider>(serviceProvider => serviceProvider.GetRequiredService<LmStudioProvider>());
        return services;
    }

    /// <summary>
    /// Adds AI provider implementations; providers also require an <see cref="ISecretStore"/> and <see cref="ISettingsStore"/>.
    /// </summary>
    public static IServiceCollection AddRewriteOpenAiProvider(this IServiceCollection services) => AddRewriteAiProviders(services);
}
