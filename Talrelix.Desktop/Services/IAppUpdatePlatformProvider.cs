/*
 * Supplies the current app update platform; the nullable result lets callers receive none.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public interface IAppUpdatePlatformProvider
{
    AppUpdatePlatform? GetCurrentPlatform();
}
