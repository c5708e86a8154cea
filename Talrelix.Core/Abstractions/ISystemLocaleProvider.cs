/*
 * Declares lookup of the system language and country code as strings.
 */
namespace Talrelix.Core.Abstractions;

public interface ISystemLocaleProvider
{
    string GetLanguage();

    string GetCountryCode();
}
