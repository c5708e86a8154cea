/*
 * Modifier bit flags; combinations OR together, e.g. Control plus Shift is 5.
 */
namespace Talrelix.Core.Models;

[Flags]
public enum ShortcutModifiers
{
    None = 0,
    Control = 1 << 0,
    Alt = 1 << 1,
    Shift = 1 << 2,
    Meta = 1 << 3,
}
