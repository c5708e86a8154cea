/*
 * Exposes the active language preference and applies a new one through Apply.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public interface IApplicationLanguageService
{
    LanguagePreference Current { get; }

    void Apply(LanguagePreference preference);
}
