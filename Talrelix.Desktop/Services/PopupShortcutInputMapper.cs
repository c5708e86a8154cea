namespace Talrelix.Desktop.Services;

/// <summary>Maps the digit keys 1–9 typed in the popup to the number of the action they run.</summary>
public static class PopupShortcutInputMapper
{
    public static bool TryMap(string? keySymbol, out int shortcutNumber)
    {
        shortcutNumber = 0;
        if (keySymbol is not { Length: 1 } || keySymbol[0] is < '1' or > '9')
        {
            return false;
        }

        shortcutNumber = keySymbol[0] - '0';
        return true;
    }
}
