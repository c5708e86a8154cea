/*
 * Defines enums for theme, language and accent color preferences, plus constants holding a default
 * model name and a local endpoint address.
 */
namespace Talrelix.Core.Models;

public enum ThemePreference
{
    System,
    Light,
    Dark,
}

public enum LanguagePreference
{
    System,
    English,
    French,
    German,
    Italian,
    Spanish,
    Portuguese,
    Dutch,
}

public enum AccentColorPreference
{
    Purple,
    Blue,
    Green,
    Orange,
    Yellow,
}

public static class AiProviderDefaults
{
    public const string OpenAiModel = "gpt-5.6-luna";
    public const string LmStudioEndpoint = "http://localhost:1234/v1/";
}
