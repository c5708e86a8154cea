/*
 * Holds one UI string in seven languages and picks the one whose primary language subtag matches
 * the given culture name, using English otherwise.
 */
#nullable enable

namespace Talrelix.Core.Localization;

public static partial class AppLocalizer
{
    private sealed record Translation(
        string English,
        string French,
        string German,
        string Italian,
        string Spanish,
        string Portuguese,
        string Dutch)
    {
        public string Get(string? language)
        {
            // Keeps only the part before the first '-' or '_' and lowercases it, so "pt-BR" gives
            // "pt" and "FR_ca" gives "fr". Null or empty input gives "en".
            var normalized = language?
                .Split(['-', '_'], 2, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?
                .ToLowerInvariant() ?? "en";

            // Any code not listed here, such as "ja", falls back to English.
            return normalized switch
            {
                "fr" => French,
                "de" => German,
                "it" => Italian,
                "es" => Spanish,
                "pt" => Portuguese,
                "nl" => Dutch,
                _ => English
            };
        }
    }
}
