/*
 * Defines the fixed set of accent colour palettes the desktop UI can use, one record of thirteen
 * values per accent preference. All holds the palettes in declaration order, and Get resolves a
 * preference to its palette. Each palette carries a primary colour with hover and soft variants, a
 * foreground for text on the primary, and separate text, selected, strong-selected and card-hover
 * colours for light and dark surfaces.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public static class AccentColorPaletteCatalog
{
    /// <summary>
    /// Order matters: Purple comes first and is the fallback used by Get. Yellow is the only entry
    /// whose Foreground is not white and whose LightText differs from Primary; every other palette
    /// reuses Primary as LightText.
    /// </summary>
    public static IReadOnlyList<AccentColorPalette> All { get; } =
    [
        new(
            AccentColorPreference.Purple,
            Color.Parse("#7C3AED"),
            Color.Parse("#6D28D9"),
            Color.Parse("#C4B5FD"),
            Colors.White,
            Color.Parse("#7C3AED"),
            Color.Parse("#A78BFA"),
            Color.Parse("#F1EBFF"),
            Color.Parse("#E8DEFF"),
            Color.Parse("#F7F4FC"),
            Color.Parse("#2C2143"),
            Color.Parse("#3A2858"),
            Color.Parse("#24212B")),
        new(
            AccentColorPreference.Blue,
            Color.Parse("#2563EB"),
            Color.Parse("#1D4ED8"),
            Color.Parse("#93C5FD"),
            Colors.White,
            Color.Parse("#2563EB"),
            Color.Parse("#60A5FA"),
            Color.Parse("#EAF1FF"),
            Color.Parse("#DDE9FF"),
            Color.Parse("#F4F7FC"),
            Color.Parse("#182A46"),
            Color.Parse("#1D3A62"),
            Color.Parse("#1E2632")),
        new(
            AccentColorPreference.Green,
            Color.Parse("#047857"),
            Color.Parse("#065F46"),
            Color.Parse("#6EE7B7"),
            Colors.White,
            Color.Parse("#047857"),
            Color.Parse("#34D399"),
            Color.Parse("#E8F7F0"),
            Color.Parse("#D8F1E5"),
            Color.Parse("#F2F8F5"),
            Color.Parse("#143328"),
            Color.Parse("#194837"),
            Color.Parse("#1C2B26")),
        new(
            AccentColorPreference.Orange,
            Color.Parse("#C2410C"),
            Color.Parse("#9A3412"),
            Color.Parse("#FDBA74"),
            Colors.White,
            Color.Parse("#C2410C"),
            Color.Parse("#FB923C"),
            Color.Parse("#FFF0E8"),
            Color.Parse("#FFE2D3"),
            Color.Parse("#FFF7F2"),
            Color.Parse("#3D2419"),
            Color.Parse("#56301D"),
            Color.Parse("#2D241F")),
        new(
            AccentColorPreference.Yellow,
            Color.Parse("#EAB308"),
            Color.Parse("#CA8A04"),
            Color.Parse("#FDE047"),
            Color.Parse("#1C1917"),
            Color.Parse("#8A6500"),
            Color.Parse("#FACC15"),
            Color.Parse("#FFF8D8"),
            Color.Parse("#FFF0A8"),
            Color.Parse("#FFFBEE"),
            Color.Parse("#3A3015"),
            Color.Parse("#514018"),
            Color.Parse("#2D291E"))
    ];

    /// <summary>
    /// Linear search by preference, so if two entries shared a preference the first would win.
    /// </summary>
    public static AccentColorPalette Get(AccentColorPreference preference)
    {
        // The record is a reference type, so FirstOrDefault yields null for a preference with no
        // entry (for example an out-of-range enum value), and the caller then gets All[0], the
        // Purple palette, instead of null.
        return All.FirstOrDefault(palette => palette.Preference == preference) ?? All[0];
    }
}

public sealed record AccentColorPalette(
    AccentColorPreference Preference,
    Color Primary,
    Color Hover,
    Color Soft,
    Color Foreground,
    Color LightText,
    Color DarkText,
    Color LightSelected,
    Color LightSelectedStrong,
    Color LightCardHover,
    Color DarkSelected,
    Color DarkSelectedStrong,
    Color DarkCardHover);
