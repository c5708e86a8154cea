using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Names the store this build is updated from: the Microsoft Store on Windows, the Mac App Store on macOS,
/// and none elsewhere, which turns the store update check off.
/// </summary>
public sealed class AppUpdatePlatformProvider : IAppUpdatePlatformProvider
{
    public AppUpdatePlatform? GetCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return AppUpdatePlatform.Windows;
        }

        return OperatingSystem.IsMacOS() ? AppUpdatePlatform.MacOs : null;
    }
}
