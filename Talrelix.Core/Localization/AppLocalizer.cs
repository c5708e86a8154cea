using System.Collections.Frozen;

namespace Talrelix.Core.Localization;

/// <summary>
/// UI localization without outside references. Covers English, French, German, Italian, Spanish, Portuguese and Dutch.
/// </summary>
public static partial class AppLocalizer
{
    /// <summary>Returns the localized string for the application's current culture.</summary>
    public static string Get(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return Get(key, ApplicationCulture.Current.TwoLetterISOLanguageName);
    }

    /// <summary>Returns the localized string for the given two-letter language code.</summary>
    public static string Get(string key, string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return Translations.TryGetValue(key, out Translation? translation) && translation is not null
            ? translation.Get(language)
            : key;
    }

    /// <summary>The localized string formatted with <see cref="string.Format(IFormatProvider?, string, object?[])"/>.</summary>
    public static string Format(string key, params object[] arguments) =>
        string.Format(ApplicationCulture.Current, Get(key), arguments);

    public static IReadOnlyCollection<string> Keys => Translations.Keys;

    private static Translation T(
        string english,
        string french,
        string german,
        string italian,
        string spanish,
        string portuguese,
        string dutch) => new(english, french, german, italian, spanish, portuguese, dutch);
}
