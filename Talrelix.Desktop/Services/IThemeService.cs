/*
 * Applies a theme preference and an accent color preference together in one call.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public interface IThemeService
{
    void Apply(ThemePreference theme, AccentColorPreference accentColor);
}
