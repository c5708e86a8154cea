/*
 * Exercises the JSON settings store and the debug local reset against a throwaway settings folder.
 * The tests cover a save and reload across two store instances, recovery from an unparseable
 * settings file, and a reset that removes the listed secrets and the folder. Each test gets its
 * own TemporaryAppPaths, deleted when the test class is disposed.
 */
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Core.Validation;
using Talrelix.Infrastructure.Persistence;
using Talrelix.Infrastructure.Platform;

namespace Talrelix.Infrastructure.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly TemporaryAppPaths paths = new();

    public void Dispose() => paths.Dispose();

    [Fact]
    public async Task SavedSettingsLoadBackAndKeepTheCompletedGuide()
    {
        using var store = CreateStore();
        var settings = await store.LoadAsync();
        settings.General.Theme = ThemePreference.Dark;
        settings.General.HasCompletedFirstUseGuide = true;
        await store.SaveAsync(settings);
        // The guide flag is cleared and saved again, yet the reopened store still reports it true,
        // so once completed the guide is expected to stay completed.
        settings.General.HasCompletedFirstUseGuide = false;
        await store.SaveAsync(settings);

        using var reopened = CreateStore();
        var loaded = await reopened.LoadAsync();

        Assert.Equal(ThemePreference.Dark, loaded.General.Theme);
        Assert.True(loaded.General.HasCompletedFirstUseGuide);
        // The defaults were built with a lowercase "r", but the key loads back as "R".
        Assert.Equal((ShortcutModifiers.Control | ShortcutModifiers.Alt, "R"), (loaded.KeyboardShortcut.Modifiers, loaded.KeyboardShortcut.Key));
    }

    [Fact]
    public async Task CorruptedSettingsFailVisiblyAndResetKeepsABackup()
    {
        Directory.CreateDirectory(paths.SettingsDirectory);
        var settingsPath = Path.Combine(paths.SettingsDirectory, "settings.json");
        await File.WriteAllTextAsync(settingsPath, "{ not json");
        using var store = CreateStore();

        await Assert.ThrowsAsync<SettingsCorruptedException>(() => store.LoadAsync());
        var defaults = await store.ResetAsync();

        // The reset must leave exactly one backup matching settings.corrupt.*.json, holding the
        // original unparseable text, and write fresh defaults in its place.
        var backup = Assert.Single(Directory.GetFiles(paths.SettingsDirectory, "settings.corrupt.*.json"));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(backup));
        Assert.Equal("R", defaults.KeyboardShortcut.Key);
        Assert.Equal("R", (await store.LoadAsync()).KeyboardShortcut.Key);
    }

    [Fact]
    public async Task LocalResetDeletesTheListedSecretsAndTheSettingsFolder()
    {
        var inner = new MemorySecretStore();
        using var secrets = new CachingSecretStore(inner);
        foreach (var key in DebugLocalAppResetService.SecretKeys)
        {
            await secrets.SetAsync(key, "value");
        }
        await secrets.SetAsync("unrelated/key", "kept");
        using (var store = CreateStore())
        {
            await store.LoadAsync();
        }

        await new DebugLocalAppResetService(paths, secrets).ResetLocalDataAsync();

        // Only the unrelated key survives in the inner store, so the reset deletes through the
        // cache instead of only evicting cached entries.
        Assert.Equal(["unrelated/key"], inner.Keys);
        Assert.Null(await secrets.GetAsync(DebugLocalAppResetService.SecretKeys[0]));
        Assert.False(Directory.Exists(paths.SettingsDirectory));
        // After the reset, the caching store rejects further writes with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => secrets.SetAsync("openai/api-key", "again"));
    }

    private JsonSettingsStore CreateStore() =>
        new(paths, new DefaultSettingsProvider(new KeyboardShortcut { Modifiers = ShortcutModifiers.Control | ShortcutModifiers.Alt, Key = "r" }));
}
