/*
 * Registers the stores, diagnostics and platform-neutral services of Talrelix.Infrastructure as
 * singletons. The platform secret store is chosen by the program's start and wrapped here in one
 * CachingSecretStore, which serves both ISecretStore and the local reset service. GardaNo is
 * configured through GardaNoConfiguration; the diagnostics, trusted time and rating services are
 * built over the one GardaNoClient and diagnostic state store.
 */
using GardaNo.SDK.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Infrastructure.Diagnostics;
using Talrelix.Infrastructure.Persistence;
using Talrelix.Infrastructure.Platform;

namespace Talrelix.Infrastructure.DependencyInjection;

/// <summary>
/// Registers the infrastructure services of Talrelix.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds settings, update, entitlement and diagnostic stores, the local reset service and GardaNo diagnostics.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="platformSecretStore">The platform secret store the cached <see cref="ISecretStore"/> wraps.</param>
    /// <param name="defaultKeyboardShortcut">The shortcut that fresh settings start with.</param>
    public static IServiceCollection AddRewriteInfrastructure(
        this IServiceCollection services,
        ISecretStore platformSecretStore,
        KeyboardShortcut defaultKeyboardShortcut)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(platformSecretStore);
        ArgumentNullException.ThrowIfNull(defaultKeyboardShortcut);

        services.AddSingleton<IAppPaths, AppPaths>();
        services.AddSingleton<ISettingsDefaults>(_ => new DefaultSettingsProvider(defaultKeyboardShortcut));
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IAppUpdatePreferenceStore, JsonAppUpdatePreferenceStore>();

        // One cache serves every secret reader, so the reset's disabled writes hold for all of them.
        services.AddSingleton(_ => new CachingSecretStore(platformSecretStore));
        services.AddSingleton<ISecretStore>(serviceProvider => serviceProvider.GetRequiredService<CachingSecretStore>());
        services.AddSingleton<StoreEntitlementCacheStore>();
        services.AddSingleton<PurchaseEntitlementStore>();
        services.AddSingleton<IDebugAppResetService, DebugLocalAppResetService>();
        services.AddSingleton<ISystemLocaleProvider, SystemLocaleProvider>();

        services.AddGardaNo(options => GardaNoConfiguration.Configure(options));
        services.AddSingleton<IAppDiagnosticsService, GardaNoDiagnosticsService>();
        services.AddSingleton<ITrustedTimeProvider, GardaNoTrustedTimeProvider>();
        services.AddSingleton<JsonDiagnosticStateStore>();
        services.AddSingleton<IAppRatingService>(serviceProvider =>
            new AppRatingService(
                serviceProvider.GetRequiredService<JsonDiagnosticStateStore>(),
                ApplicationMetadata.Version));

        // App access services.
        services.AddSingleton<IAppAccessService, Access.AppAccessService>();

        return services;
    }
}
