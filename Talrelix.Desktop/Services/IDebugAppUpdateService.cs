/*
 * Debug hook that asynchronously simulates an app update, flagged as important or not.
 */
namespace Talrelix.Desktop.Services;

public interface IDebugAppUpdateService
{
    Task SimulateAsync(bool isImportant);
}
