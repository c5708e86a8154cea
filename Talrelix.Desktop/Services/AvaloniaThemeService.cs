/*
 * Applies the user's light or dark choice and accent color to the running Avalonia application by
 * writing brush resources. Apply sets the requested theme variant, then ApplyAccentColor writes
 * shared accent brushes into the application resources and variant-specific brushes into the Light
 * and Dark theme dictionaries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public sealed class AvaloniaThemeService : IThemeService
{
    public void Apply(ThemePreference theme, AccentColorPreference accentColor)
    {
        var app = Application.Current;
        // Without a running application there are no resources to update.
        if (app is null)
        {
            return;
        }

        // Any value other than Light or Dark maps to ThemeVariant.Default, which lets Avalonia
        // follow the system theme.
        app.RequestedThemeVariant = theme switch
        {
            ThemePreference.Light => ThemeVariant.Light,
            ThemePreference.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

        ApplyAccentColor(app.Resources, accentColor);
    }

    private static void ApplyAccentColor(
        IResourceDictionary resources,
        AccentColorPreference preference)
    {
        var palette = AccentColorPaletteCatalog.Get(preference);
        SetBrush(resources, "AccentBrush", palette.Primary);
        SetBrush(resources, "AccentHoverBrush", palette.Hover);
        SetBrush(resources, "AccentSoftBrush", palette.Soft);
        SetBrush(resources, "AccentForegroundBrush", palette.Foreground);

        // Both variant dictionaries are written, not just the one currently active.
        ApplyThemePalette(
            resources,
            ThemeVariant.Light,
            palette.LightText,
            palette.LightSelected,
            palette.LightSelectedStrong,
            palette.LightCardHover);
        ApplyThemePalette(
            resources,
            ThemeVariant.Dark,
            palette.DarkText,
            palette.DarkSelected,
            palette.DarkSelectedStrong,
            palette.DarkCardHover);
    }

    private static void ApplyThemePalette(
        IResourceDictionary resources,
        ThemeVariant theme,
        Color text,
        Color selected,
        Color selectedStrong,
        Color cardHover)
    {
        // If the application has no dictionary for this variant, its brushes are skipped silently.
        if (!resources.ThemeDictionaries.TryGetValue(theme, out var provider)
            || provider is not IResourceDictionary dictionary)
        {
            return;
        }

        SetBrush(dictionary, "AccentTextBrush", text);
        SetBrush(dictionary, "SelectedBrush", selected);
        SetBrush(dictionary, "SelectedStrongBrush", selectedStrong);
        SetBrush(dictionary, "CardHoverBrush", cardHover);
    }

    private static void SetBrush(
        IResourceDictionary resources,
        string key,
        Color color)
    {
        // Each call replaces the entry with a new brush at full brush opacity rather than changing
        // an existing brush.
        resources[key] = new SolidColorBrush(
            color,
            1);
    }
}
