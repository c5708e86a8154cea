// Stand-in for the store that updates this build (the Microsoft Store), which this machine has not. It names that
// store, so the update check asks the update manifest for it; the store page itself cannot open here.
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;

namespace Talrelix.Stubs;

public sealed class StandInAppUpdatePlatformProvider : IAppUpdatePlatformProvider
{
    public AppUpdatePlatform? GetCurrentPlatform() => AppUpdatePlatform.Windows;
}
