/*
 * Declares async load, save and reset of RewriteSettings, plus an event carrying the changed
 * settings; reset returns the resulting settings.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface ISettingsStore
{
    event EventHandler<RewriteSettings>? SettingsChanged;

    Task<RewriteSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(RewriteSettings settings, CancellationToken cancellationToken = default);

    Task<RewriteSettings> ResetAsync(CancellationToken cancellationToken = default);
}
