/*
 * Keeps one RewriteSettings object in memory. LoadAsync returns that same object. SaveAsync
 * replaces it and raises SettingsChanged. ResetAsync swaps in new defaults without raising the
 * event.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Tests;

/// <summary>Settings kept in memory for one test.</summary>
internal sealed class MemorySettingsStore(RewriteSettings? settings = null) : ISettingsStore
{
    private RewriteSettings _settings = settings ?? new RewriteSettings();

    public event EventHandler<RewriteSettings>? SettingsChanged;

    public Task<RewriteSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_settings);

    public Task SaveAsync(RewriteSettings settings, CancellationToken cancellationToken = default)
    {
        _settings = settings;
        SettingsChanged?.Invoke(this, settings);
        return Task.CompletedTask;
    }

    public Task<RewriteSettings> ResetAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_settings = new RewriteSettings());
}
