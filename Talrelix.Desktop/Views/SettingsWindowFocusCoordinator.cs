using Avalonia.Controls;
using Avalonia.Threading;

namespace Talrelix.Desktop.Views;

/// <summary>
/// Brings the settings window forward and gives it keyboard focus so that the next key press
/// reaches its shortcut recording.
/// </summary>
public static class SettingsWindowFocusCoordinator
{
    public static void RequestFocus(Window window)
    {
        Dispatcher.UIThread.Post(() =>
        {
            window.Activate();
            window.Focus();
        }, DispatcherPriority.Input);
    }
}
