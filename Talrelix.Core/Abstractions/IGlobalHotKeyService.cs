/*
 * Declares registration of a keyboard shortcut with an async callback, returning a registration
 * result.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IGlobalHotKeyService
{
    ValueTask<HotKeyRegistrationResult> RegisterAsync(
        KeyboardShortcut shortcut,
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);
}
