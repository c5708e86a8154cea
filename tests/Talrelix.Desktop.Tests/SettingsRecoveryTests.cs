/*
 * Writes an unparseable settings.json and checks that the recovery coordinator asks before it
 * acts. Confirming resets the settings, leaves a settings.corrupt.*.json backup and reports the
 * settings as available. Cancelling reports them unavailable and shuts the app down.
 */
using Avalonia.Headless.XUnit;
using Talrelix.Core.Localization;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Tests;

public sealed class SettingsRecoveryTests
{
    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Corrupted_settings_ask_to_reset_then_reset_with_a_backup_or_quit(bool reset)
    {
        using var harness = new DesktopHarness();
        await File.WriteAllTextAsync(Path.Combine(harness.Directory, "settings.json"), "{ damaged");

        // The check is left running so the test can answer the confirmation window it opens.
        var available = harness.Get<SettingsRecoveryCoordinator>().EnsureSettingsAvailableAsync();
        var question = await DesktopHarness.WaitForAsync(() =>
            harness.Opened.Select(window => window.DataContext).OfType<WorkflowConfirmationViewModel>().FirstOrDefault());
        Assert.Equal(AppLocalizer.Get("SettingsRecovery_CorruptedTitle"), question.Title);
        (reset ? question.ConfirmCommand : question.CancelCommand).Execute(null);

        Assert.Equal(reset, await available);
        Assert.Equal(!reset, harness.Lifetime.ShutdownCalled);
        Assert.Equal(reset, Directory.EnumerateFiles(harness.Directory, "settings.corrupt.*.json").Any());
        if (reset)
        {
            // After a reset, the settings must load again without throwing.
            await harness.Settings.LoadAsync();
        }
    }
}
