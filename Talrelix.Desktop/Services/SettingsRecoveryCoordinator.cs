/*
 * Gates start-up on the settings being loadable: EnsureSettingsAvailableAsync returns true when
 * settings load or were reset, and false only after asking the window manager to quit. A
 * corrupted-settings error leads to a reset-or-quit confirmation. Any other load error, or a
 * failed reset, falls through to one shared error message followed by quit. ConfigureAwait(true)
 * keeps each continuation on the captured context, where the window calls run.
 */
using System;
using System.Threading.Tasks;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Validation;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Makes sure the settings can be read before the app starts: corrupted settings are reset (with a backup)
/// when the user agrees, otherwise the app quits; unreadable settings are reported and the app quits.
/// </summary>
public sealed class SettingsRecoveryCoordinator
{
    private readonly ISettingsStore _settingsStore;
    private readonly IWindowManager _windowManager;

    public SettingsRecoveryCoordinator(ISettingsStore settingsStore, IWindowManager windowManager)
    {
        _settingsStore = settingsStore;
        _windowManager = windowManager;
    }

    public async Task<bool> EnsureSettingsAvailableAsync()
    {
        // Set by whichever catch handled the failure, then shown in the shared unreadable-settings
        // message below.
        string message;
        try
        {
            await _settingsStore.LoadAsync().ConfigureAwait(true);
            return true;
        }
        catch (SettingsCorruptedException)
        {
            var reset = await _windowManager.ShowConfirmationAsync(
                AppLocalizer.Get("SettingsRecovery_CorruptedTitle"),
                AppLocalizer.Get("SettingsRecovery_CorruptedMessage"),
                AppLocalizer.Get("SettingsRecovery_Reset"),
                AppLocalizer.Get("SettingsRecovery_Quit")).ConfigureAwait(true);
            // Declining the reset quits without showing any error message.
            if (!reset)
            {
                _windowManager.Quit();
                return false;
            }

            try
            {
                await _settingsStore.ResetAsync().ConfigureAwait(true);
                return true;
            }
            catch (Exception exception)
            {
                message = exception.Message;
            }
        }
        catch (Exception exception)
        {
            message = exception.Message;
        }

        await _windowManager.ShowMessageAsync(
            AppLocalizer.Get("SettingsRecovery_UnreadableTitle"),
            AppLocalizer.Format("SettingsRecovery_UnreadableMessage", message)).ConfigureAwait(true);
        _windowManager.Quit();
        return false;
    }
}
