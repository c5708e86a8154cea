/*
 * Reads the current culture once, in field initializers when the instance is created, and returns
 * those stored values afterwards, so later culture changes are not seen.
 */
using System.Globalization;

namespace Talrelix.Infrastructure.Platform;

/// <summary>
/// Captures the operating system's current UI language and geographic region once at startup.
/// </summary>
public sealed class SystemLocaleProvider : Talrelix.Core.Abstractions.ISystemLocaleProvider
{
    private readonly string _language = ResolveLanguage();
    private readonly string? _countryCode = ResolveCountryCode();

    /// <inheritdoc />
    public string GetLanguage() => _language;

    /// <inheritdoc />
    public string? GetCountryCode() => _countryCode;

    private static string ResolveLanguage()
    {
        var language = CultureInfo.CurrentUICulture.Name;
        if (string.IsNullOrWhiteSpace(language))
            language = CultureInfo.CurrentCulture.Name;
        // Falls back from the UI culture name to the current culture name, then to "und" when both
        // are blank.
        return string.IsNullOrWhiteSpace(language) ? "und" : language;
    }

    private static string? ResolveCountryCode()
    {
        try
        {
            // A culture name with no region makes the RegionInfo constructor throw
            // ArgumentException, which is reported as null.
            return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
