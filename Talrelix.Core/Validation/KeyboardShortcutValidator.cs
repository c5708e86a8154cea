/*
 * Checks a hotkey definition in place and throws SettingsValidationException when it is unusable.
 * Any flag outside Control, Alt, Shift and Meta is rejected, and so is a shortcut with none of
 * Control, Alt or Meta, so Shift+A fails while Control+Shift+A passes. The key is trimmed and
 * upper-cased, so " k " is stored as "K".
 */
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Core.Validation;

public static class KeyboardShortcutValidator
{
    private const ShortcutModifiers SupportedModifiers =
        ShortcutModifiers.Control | ShortcutModifiers.Alt | ShortcutModifiers.Shift | ShortcutModifiers.Meta;

    public static void ValidateAndNormalize(KeyboardShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);

        if ((shortcut.Modifiers & ~SupportedModifiers) != 0)
        {
            throw new SettingsValidationException(
                AppLocalizer.Get("Validation_UnsupportedShortcutModifiers"));
        }

        if ((shortcut.Modifiers & (ShortcutModifiers.Control | ShortcutModifiers.Alt | ShortcutModifiers.Meta)) == 0)
        {
            throw new SettingsValidationException(AppLocalizer.Get("Validation_ShortcutModifierRequired"));
        }

        var key = shortcut.Key.Trim();
        if (key.Length == 0)
        {
            throw new SettingsValidationException(AppLocalizer.Get("Validation_ShortcutKeyRequired"));
        }

        shortcut.Key = key.ToUpperInvariant();
    }
}
