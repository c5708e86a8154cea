using System.Collections.Frozen;

namespace Talrelix.Core.Localization;

/// <summary>
/// Локалізація UI без зовнішніх посилань. Покриває англ., франц., нім., італ., іспан., порт., голланд.
/// </summary>
public static partial class AppLocalizer
{
    /// <summary>Возвращает локализованную строку для текущей культуры приложения.</summary>
    public static string Get(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return Get(key, ApplicationCulture.Current.TwoLetterISOLanguageName);
    }

    /// <summary>Возвращает локализованную строку для указанного двухбуквенного кода языка.</summary>
    public static string Get(string key, string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return Translations.TryGetValue(key, out Translation? translation) && translation is not null
            ? translation.Get(language)
            : key;
    }

    /// <summary>Локализированная строка с <see cref="string.Format(IFormatProvider?, string, object?[])"/>.</summary>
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
