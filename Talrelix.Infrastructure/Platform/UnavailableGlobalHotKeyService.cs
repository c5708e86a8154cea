using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Infrastructure.Platform;

/// <summary>
/// Explicit implementation of the international-build hotkey policy.
/// It deliberately never imports Windows hotkey libraries or touches Native Interop.
/// </summary>
public sealed class UnavailableGlobalHotKeyService : IGlobalHotKeyService
{
    /// <inheritdoc />
    public ValueTask<HotKeyRegistrationResult> RegisterAsync(
        KeyboardShortcut shortcut,
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(HotKeyRegistrationResult.Failure(AppLocalizer.Get("Shortcut_PlatformUnavailable")));
    }
}
