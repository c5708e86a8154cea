/*
 * Coordinates a global keyboard shortcut. StartAsync, TriggerAsync and UpdateShortcutAsync drive
 * it, and UpdateShortcutAsync reports success as a bool. IsRegistered and StatusMessage expose its
 * state, and StatusChanged is the event for that state.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public interface IGlobalHotKeyCoordinator : IDisposable
{
    bool IsRegistered { get; }

    string? StatusMessage { get; }

    event EventHandler StatusChanged;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task TriggerAsync(CancellationToken cancellationToken = default);

    Task<bool> UpdateShortcutAsync(KeyboardShortcut shortcut, CancellationToken cancellationToken = default);
}
