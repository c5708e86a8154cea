/*
 * Turns a shortcut's modifier flags and key into display text. On macOS the modifier symbols are
 * concatenated in a fixed Control, Option, Shift, Command order directly before the key with no
 * separator. Elsewhere the modifier names are collected in the same order and joined with '+'.
 */
using System.Collections.Generic;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Shows a keyboard shortcut as text in the platform's usual form: macOS symbols, "Ctrl+Shift+K" elsewhere.
/// </summary>
public sealed class KeyboardShortcutDisplayService : IKeyboardShortcutDisplayService
{
    public string Format(KeyboardShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);

        var modifiers = shortcut.Modifiers;
        if (OperatingSystem.IsMacOS())
        {
            return (modifiers.HasFlag(ShortcutModifiers.Control) ? "⌃" : string.Empty)
                + (modifiers.HasFlag(ShortcutModifiers.Alt) ? "⌥" : string.Empty)
                + (modifiers.HasFlag(ShortcutModifiers.Shift) ? "⇧" : string.Empty)
                + (modifiers.HasFlag(ShortcutModifiers.Meta) ? "⌘" : string.Empty)
                + shortcut.Key;
        }

        var parts = new List<string>();
        if (modifiers.HasFlag(ShortcutModifiers.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(ShortcutModifiers.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ShortcutModifiers.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ShortcutModifiers.Meta))
        {
            // The Meta flag reads "Win" on Windows and "Super" on any other non-macOS system.
            parts.Add(OperatingSystem.IsWindows() ? "Win" : "Super");
        }

        parts.Add(shortcut.Key);
        // For example, Control and Shift with key K give "Ctrl+Shift+K", and no modifiers give
        // just the key.
        return string.Join('+', parts);
    }
}
