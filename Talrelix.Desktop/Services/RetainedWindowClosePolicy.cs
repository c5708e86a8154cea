using Avalonia.Controls;

namespace Talrelix.Desktop.Services;

/// <summary>Retained windows hide when the user closes them and close only when the application shuts down.</summary>
public static class RetainedWindowClosePolicy
{
    public static bool ShouldCancel(WindowCloseReason closeReason) =>
        closeReason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown);
}
