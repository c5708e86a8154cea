/*
 * Mutable general preferences: theme, accent, language and two bool flags, each starting at its
 * type's default.
 */
namespace Talrelix.Core.Models;

public sealed class GeneralSettings
{
    public ThemePreference Theme { get; set; }

    public AccentColorPreference AccentColor { get; set; }

    public LanguagePreference Language { get; set; }

    public bool HasConfiguredLaunchAtLogin { get; set; }

    public bool HasCompletedFirstUseGuide { get; set; }
}
