/*
 * Debug hook whose single method triggers a fatal crash.
 */
namespace Talrelix.Desktop.Services;

public interface IDebugCrashService
{
    void TriggerFatalCrash();
}
