/*
 * Applies the user's language preference to the running application. The system language tag is
 * captured once at construction, from the locale provider when it supplies one and otherwise from
 * the current UI culture. Apply coerces undefined enum values to System, records the choice,
 * switches the culture and then refreshes localisation bindings so bound text re-reads its strings
 * in the new culture.
 */
using System;
using System.Globalization;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Localization;

namespace Talrelix.Desktop.Services;

public sealed class ApplicationLanguageService : IApplicationLanguageService
{
    private readonly string? _systemLanguageTag;

    public ApplicationLanguageService(ISystemLocaleProvider? localeProvider = null)
    {
        _systemLanguageTag = localeProvider?.GetLanguage() ?? CultureInfo.CurrentUICulture.Name;
    }

    public LanguagePreference Current { get; private set; } = LanguagePreference.System;

    public void Apply(LanguagePreference preference)
    {
        if (!Enum.IsDefined(preference))
        {
            preference = LanguagePreference.System;
        }

        Current = preference;
        ApplicationCulture.Use(preference, _systemLanguageTag);
        LocalizationBindingSource.Instance.Refresh();
    }
}
