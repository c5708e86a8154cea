/*
 * Declares conversion of a keyboard shortcut into a display string.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IKeyboardShortcutDisplayService
{
    string Format(KeyboardShortcut shortcut);
}
