// Stand-in for the operating system's global hot key registration, which this build has not. A registered
// shortcut fires its callback when it is pressed in any of the program's own windows; a shortcut that is
// already registered, or whose key Avalonia has no name for, is refused as the platform would refuse it.
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Stubs;

public sealed class StandInGlobalHotKeyService : IGlobalHotKeyService
{
    private readonly List<Registration> _registrations = [];
    private IDisposable? _keyHandler;

    public ValueTask<HotKeyRegistrationResult> RegisterAsync(
        KeyboardShortcut shortcut,
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();

        var key = shortcut.Key.Trim().ToUpperInvariant();
        // Only this service's own registrations count as taken, while the Windows RegisterHotKey
        // call also refuses a combination that another program holds.
        if (!Enum.TryParse<Key>(key.Length == 1 && char.IsDigit(key[0]) ? "D" + key : key, true, out _)
            || _registrations.Any(registration => registration.Matches(shortcut.Modifiers, key)))
        {
            return ValueTask.FromResult(HotKeyRegistrationResult.Failure(AppLocalizer.Get("Shortcut_Unavailable")));
        }

        _keyHandler ??= InputElement.KeyDownEvent.AddClassHandler<Window>(OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        var added = new Registration(this, shortcut.Modifiers, key, callback);
        _registrations.Add(added);
        return ValueTask.FromResult(HotKeyRegistrationResult.Success(added));
    }

    private void OnKeyDown(Window window, KeyEventArgs eventArgs)
    {
        var modifiers = ShortcutModifiers.None;
        if (eventArgs.KeyModifiers.HasFlag(KeyModifiers.Control)) modifiers |= ShortcutModifiers.Control;
        if (eventArgs.KeyModifiers.HasFlag(KeyModifiers.Alt)) modifiers |= ShortcutModifiers.Alt;
        if (eventArgs.KeyModifiers.HasFlag(KeyModifiers.Shift)) modifiers |= ShortcutModifiers.Shift;
        if (eventArgs.KeyModifiers.HasFlag(KeyModifiers.Meta)) modifiers |= ShortcutModifiers.Meta;

        var name = eventArgs.Key.ToString().ToUpperInvariant();
        var key = name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]) ? name[1..] : name;
        var registration = _registrations.FirstOrDefault(candidate => candidate.Matches(modifiers, key));
        if (registration is null)
        {
            return;
        }

        eventArgs.Handled = true;
        _ = InvokeAsync(registration.Callback);
    }

    private static async Task InvokeAsync(Func<CancellationToken, ValueTask> callback)
    {
        try
        {
            await callback(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("The shortcut callback failed: {0}", ex.Message);
        }
    }

    private sealed class Registration(
        StandInGlobalHotKeyService owner,
        ShortcutModifiers modifiers,
        string key,
        Func<CancellationToken, ValueTask> callback) : IAsyncDisposable
    {
        public Func<CancellationToken, ValueTask> Callback { get; } = callback;

        public bool Matches(ShortcutModifiers pressedModifiers, string pressedKey) =>
            pressedModifiers == modifiers && string.Equals(pressedKey, key, StringComparison.Ordinal);

        public ValueTask DisposeAsync()
        {
            owner._registrations.Remove(this);
            return ValueTask.CompletedTask;
        }
    }
}
