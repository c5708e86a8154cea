/*
 * Bundles the general, AI provider and keyboard shortcut settings view models into one object for
 * binding. The constructor rejects a null for any of the three with ArgumentNullException naming
 * that parameter.
 */
namespace Talrelix.Desktop.ViewModels;

public sealed class SettingsOverviewViewModel : ViewModelBase
{
    public SettingsOverviewViewModel(
        GeneralSettingsViewModel general,
        AiProviderSettingsViewModel aiProvider,
        KeyboardShortcutSettingsViewModel shortcut)
    {
        General = general ?? throw new ArgumentNullException(nameof(general));
        AiProvider = aiProvider ?? throw new ArgumentNullException(nameof(aiProvider));
        Shortcut = shortcut ?? throw new ArgumentNullException(nameof(shortcut));
    }

    public GeneralSettingsViewModel General { get; }
    public AiProviderSettingsViewModel AiProvider { get; }
    public KeyboardShortcutSettingsViewModel Shortcut { get; }
}
