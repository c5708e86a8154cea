using System.Collections.Frozen;

namespace Talrelix.Core.Localization;

public static partial class AppLocalizer
{
    public static IReadOnlyList<string> SupportedLanguages { get; } = ["en", "fr", "de", "it", "es", "pt", "nl"];

    private static readonly FrozenDictionary<string, Translation> Translations = new Dictionary<string, Translation>(StringComparer.Ordinal)
    {
    }.ToFrozenDictionary(StringComparer.Ordinal);
}
