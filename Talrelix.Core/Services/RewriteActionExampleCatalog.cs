/*
 * Defines built-in example rewrite actions, each keyed by a fixed GUID, with its name and prompt
 * held as localization resource keys. All builds new examples from these definitions on every
 * read. The localization helpers find an action's definition by Id. They swap in the catalog text
 * for the requested language only when the action's current text equals that catalog text in some
 * supported language, so edited text survives. CreateLocalizedCopy copies an action field by field
 * with that substitution applied.
 */
using System.Linq;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Core.Services;

public static class RewriteActionExampleCatalog
{
    /// <summary>
    /// Stored actions are matched to these entries by Id, so changing a GUID leaves existing
    /// actions without catalog translations.
    /// </summary>
    private static readonly IReadOnlyList<ExampleDefinition> Definitions =
    [
        new(
            Guid.Parse("9b4f0893-7be1-4c5e-ade9-550d73204868"),
            "Catalog_CorrectName",
            "Catalog_CorrectPrompt",
            ActionExecutionMode.TransformSelection,
            "check"),
        new(
            Guid.Parse("2a42ca31-ff1a-4e42-a020-e027c70f4eab"),
            "Catalog_ProfessionalName",
            "Catalog_ProfessionalPrompt",
            ActionExecutionMode.TransformSelection,
            "briefcase"),
        new(
            Guid.Parse("9cf27594-f12c-4615-95ab-a518047d4b9c"),
            "Catalog_TranslateGermanName",
            "Catalog_TranslateGermanPrompt",
            ActionExecutionMode.TransformSelection,
            "translate"),
        new(
            Guid.Parse("28710d95-5ba4-4f6b-9183-be478648af18"),
            "Catalog_ShortenName",
            "Catalog_ShortenPrompt",
            ActionExecutionMode.TransformSelection,
            "compress"),
        new(
            Guid.Parse("9d9169a9-cc61-4b1f-87f3-e490f98e8588"),
            "Catalog_ReplyName",
            "Catalog_ReplyPrompt",
            ActionExecutionMode.TransformSelection,
            "reply"),
        new(
            Guid.Parse("82b91951-935f-4580-9892-47299e06f248"),
            "Catalog_PasswordName",
            "Catalog_PasswordPrompt",
            ActionExecutionMode.GenerateAndInsert,
            "key",
            RewriteActionType.SecurePassword,
            new SecurePasswordOptions()),
        new(
            Guid.Parse("c4879d24-26f7-42ea-9763-bab8287cb881"),
            "Catalog_GuidName",
            "Catalog_GuidPrompt",
            ActionExecutionMode.GenerateAndInsert,
            "identifier",
            RewriteActionType.Guid)
    ];

    /// <summary>
    /// Each read allocates fresh examples with text looked up at that moment, so a language change
    /// shows on the next read.
    /// </summary>
    public static IReadOnlyList<RewriteActionExample> All =>
        Definitions.Select(definition => definition.CreateExample()).ToArray();

    /// <summary>
    /// Returns a new action and leaves the argument unchanged. Password options are rebuilt so the
    /// copy shares no options object with the source.
    /// </summary>
    public static RewriteAction CreateLocalizedCopy(RewriteAction action, string? language = null)
    {
        ArgumentNullException.ThrowIfNull(action);

        return new RewriteAction
        {
            Id = action.Id,
            Name = GetLocalizedName(action, language),
            Prompt = GetLocalizedPrompt(action, language),
            Type = action.Type,
            PasswordOptions = action.PasswordOptions is null
                ? null
                : new SecurePasswordOptions
                {
                    Length = action.PasswordOptions.Length,
                    SpecialCharacters = action.PasswordOptions.SpecialCharacters
                },
            ExecutionMode = action.ExecutionMode,
            ExecutionModeOverride = action.ExecutionModeOverride,
            IconKey = action.IconKey,
            IsEnabled = action.IsEnabled,
            Order = action.Order,
            IsOneTimePrompt = action.IsOneTimePrompt
        };
    }

    public static string GetLocalizedName(RewriteAction action, string? language = null)
    {
        ArgumentNullException.ThrowIfNull(action);

        return GetLocalizedText(action, action.Name, definition => definition.NameKey, language);
    }

    public static string GetLocalizedPrompt(RewriteAction action, string? language = null)
    {
        ArgumentNullException.ThrowIfNull(action);

        return GetLocalizedText(action, action.Prompt, definition => definition.PromptKey, language);
    }

    /// <summary>
    /// For example, an action whose Name equals the catalog name in one supported language comes
    /// back with the name in the requested language. A renamed action matches no language and keeps
    /// its name.
    /// </summary>
    private static string GetLocalizedText(
        RewriteAction action,
        string value,
        Func<ExampleDefinition, string> resourceKeySelector,
        string? language)
    {
        ExampleDefinition? definition = Definitions.FirstOrDefault(candidate => candidate.Id == action.Id);
        if (definition is null)
        {
            // Actions not from the catalog keep their text as is.
            return value;
        }

        string resourceKey = resourceKeySelector(definition);
        return IsCatalogTranslation(value, resourceKey) ? GetText(resourceKey, language) : value;
    }

    /// <summary>
    /// The comparison is ordinal against every supported language, so any change in case or spacing
    /// counts as a user edit.
    /// </summary>
    private static bool IsCatalogTranslation(string value, string resourceKey) =>
        AppLocalizer.SupportedLanguages.Any(language => string.Equals(
            value,
            AppLocalizer.Get(resourceKey, language),
            StringComparison.Ordinal));

    /// <summary>
    /// A null language goes to the one-argument overload rather than being passed on.
    /// </summary>
    private static string GetText(string resourceKey, string? language) =>
        language is null ? AppLocalizer.Get(resourceKey) : AppLocalizer.Get(resourceKey, language);

    /// <summary>
    /// Type defaults to Ai and PasswordOptions to null, so most entries give only five arguments.
    /// </summary>
    private sealed record ExampleDefinition(
        Guid Id,
        string NameKey,
        string PromptKey,
        ActionExecutionMode ExecutionMode,
        string IconKey,
        RewriteActionType Type = RewriteActionType.Ai,
        SecurePasswordOptions? PasswordOptions = null)
    {
        /// <summary>
        /// Copies the password options so that callers changing an example can't alter the shared
        /// static definition.
        /// </summary>
        public RewriteActionExample CreateExample() => new(
            Id,
            AppLocalizer.Get(NameKey),
            AppLocalizer.Get(PromptKey),
            ExecutionMode,
            IconKey)
        {
            Type = Type,
            PasswordOptions = PasswordOptions is null
                ? null
                : new SecurePasswordOptions
                {
                    Length = PasswordOptions.Length,
                    SpecialCharacters = PasswordOptions.SpecialCharacters
                }
        };
    }
}
