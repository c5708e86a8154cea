/*
 * Pairs a language preference with its name, which ToString returns.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.ViewModels;

public sealed record LanguagePreferenceOption(
    LanguagePreference Value,
    string Name)
{
    public override string ToString() => Name;
}
