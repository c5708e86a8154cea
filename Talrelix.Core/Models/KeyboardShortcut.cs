/*
 * Mutable shortcut made of modifier flags plus a key name that starts as an empty string.
 */
namespace Talrelix.Core.Models;

public sealed class KeyboardShortcut
{
    public ShortcutModifiers Modifiers { get; set; }

    public string Key { get; set; } = string.Empty;
}
