/*
 * Builds a service provider through AddRewriteInfrastructure, backed by an in-memory secret store
 * and a Control+R shortcut, and checks that each store and service it registers resolves.
 */
using GardaNo.SDK.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Infrastructure.DependencyInjection;
using Talrelix.Infrastructure.Platform;

namespace Talrelix.Infrastructure.Tests;

public sealed class RegistrationTests
{
    [Fact]
    public void InfrastructureRegistrationResolvesTheStoresOverOneSecretCache()
    {
        using var provider = new ServiceCollection()
            .AddRewriteInfrastructure(new MemorySecretStore(), new KeyboardShortcut { Modifiers = ShortcutModifiers.Control, Key = "R" })
            .BuildServiceProvider();

        // CachingSecretStore and ISecretStore must resolve to one instance, so every consumer
        // shares a single cache over the inner store.
        Assert.Same(provider.GetRequiredService<CachingSecretStore>(), provider.GetRequiredService<ISecretStore>());
        Assert.NotNull(provider.GetRequiredService<ISettingsStore>());
        Assert.NotNull(provider.GetRequiredService<IAppUpdatePreferenceStore>());
        Assert.NotNull(provider.GetRequiredService<IDebugAppResetService>());
        Assert.NotNull(provider.GetRequiredService<IAppRatingService>());
        Assert.Equal("rewrite", provider.GetRequiredService<GardaNoOptions>().AppKey);
    }
}
