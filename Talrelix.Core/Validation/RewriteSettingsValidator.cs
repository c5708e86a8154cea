/*
 * Checks a loaded settings object and repairs it in place, throwing SettingsValidationException
 * for anything it cannot repair. ValidateAndNormalize accepts only schema version 1. It replaces
 * null sections with fresh defaults and resets undefined theme, accent and language values. Then
 * it normalizes the AI provider block, the action list and the shortcut, in that order. Two
 * trimming helpers are used throughout: one turns blank optional text into null, the other rejects
 * blank required text.
 */
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Core.Validation;

public static class RewriteSettingsValidator
{
    public static void ValidateAndNormalize(RewriteSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (settings.SchemaVersion != RewriteSettings.CurrentSchemaVersion)
        {
            throw new SettingsValidationException(
                $"Unsupported settings schema version '{settings.SchemaVersion}'.");
        }

        // Null sections are replaced first, so the steps below never get null.
        settings.General ??= new GeneralSettings();
        settings.AiProvider ??= new AiProviderSettings();
        settings.Actions ??= [];
        settings.KeyboardShortcut ??= new KeyboardShortcut();

        // Numeric enum values with no named member fall back to a default here instead of failing.
        if (!Enum.IsDefined(settings.General.Theme))
        {
            settings.General.Theme = ThemePreference.System;
        }

        if (!Enum.IsDefined(settings.General.AccentColor))
        {
            settings.General.AccentColor = AccentColorPreference.Purple;
        }

        if (!Enum.IsDefined(settings.General.Language))
        {
            settings.General.Language = LanguagePreference.System;
        }

        NormalizeAiProvider(settings.AiProvider);
        ValidateAndNormalizeActions(settings.Actions);
        KeyboardShortcutValidator.ValidateAndNormalize(settings.KeyboardShortcut);
    }

    public static void ValidateAndNormalizeActions(List<RewriteAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        // Each ID must be non-empty and unique, and the first repeat throws. A throw partway
        // through leaves the actions checked before it already trimmed and normalized.
        var identifiers = new HashSet<Guid>();
        foreach (var action in actions)
        {
            if (action is null)
            {
                throw new SettingsValidationException("Actions cannot be null.");
            }

            if (action.Id == Guid.Empty)
            {
                throw new SettingsValidationException("Action IDs cannot be empty.");
            }

            if (!identifiers.Add(action.Id))
            {
                throw new SettingsValidationException($"Duplicate action ID '{action.Id}'.");
            }

            action.Name = RequireText(action.Name, "Action names cannot be empty.");
            action.IconKey = NormalizeOptionalText(action.IconKey);
            if (!Enum.IsDefined(action.Type))
            {
                throw new SettingsValidationException(
                    $"Action '{action.Name}' has an unsupported type.");
            }

            if (!Enum.IsDefined(action.ExecutionMode))
            {
                throw new SettingsValidationException(
                    $"Action '{action.Name}' has an unsupported execution mode.");
            }

            NormalizeActionConfiguration(action);
        }

        // Sorting by stored Order, with ties broken by Id, gives a fixed result that is then
        // renumbered from zero. For example, orders 5, 2, 2 become 0, 1, 2, and the two former 2s
        // keep their Guid order.
        var normalizedActions = actions
            .OrderBy(static action => action.Order)
            .ThenBy(static action => action.Id)
            .ToList();

        for (var index = 0; index < normalizedActions.Count; index++)
        {
            normalizedActions[index].Order = index;
        }

        // The caller's list is refilled rather than replaced, so every holder of that list sees
        // the new order.
        actions.Clear();
        actions.AddRange(normalizedActions);
    }

    /// <summary>
    /// The provider ID is trimmed and lower-cased, and Configurations is rebuilt under keys
    /// normalized the same way. Entries with a blank key or a null value are dropped. Keys that
    /// collide after normalization, such as " OpenAI" and "openai", merge, and the one enumerated
    /// last wins.
    /// </summary>
    private static void NormalizeAiProvider(AiProviderSettings settings)
    {
        settings.ProviderId = NormalizeOptionalText(settings.ProviderId)?.ToLowerInvariant();
        settings.Model = NormalizeOptionalText(settings.Model);
        settings.SecretReference = NormalizeOptionalText(settings.SecretReference);
        ValidateEndpoint(settings.Endpoint);

        var configurations = new Dictionary<string, AiProviderConfiguration>(StringComparer.Ordinal);
        foreach (var (providerId, configuration) in settings.Configurations ?? new Dictionary<string, AiProviderConfiguration>())
        {
            var normalizedId = NormalizeOptionalText(providerId)?.ToLowerInvariant();
            if (normalizedId is null || configuration is null)
            {
                continue;
            }

            configuration.Model = NormalizeOptionalText(configuration.Model);
            ValidateEndpoint(configuration.Endpoint);
            configurations[normalizedId] = configuration;
        }

        settings.Configurations = configurations;
        // The active provider's model and endpoint overwrite its own entry, so the dictionary
        // always matches the top-level selection.
        if (settings.ProviderId is not null)
        {
            settings.Configurations[settings.ProviderId] = new AiProviderConfiguration
            {
                Model = settings.Model,
                Endpoint = settings.Endpoint
            };
        }
    }

    /// <summary>
    /// A null endpoint passes, but a relative URI or a scheme such as ftp throws.
    /// </summary>
    private static void ValidateEndpoint(Uri? endpoint)
    {
        if (endpoint is null)
        {
            return;
        }

        if (!endpoint.IsAbsoluteUri ||
            (endpoint.Scheme != Uri.UriSchemeHttps && endpoint.Scheme != Uri.UriSchemeHttp))
        {
            throw new SettingsValidationException(
                "The AI provider endpoint must be an absolute HTTP or HTTPS URL.");
        }
    }


    /// <summary>
    /// Rewrite actions need a prompt and lose any password options. GUID and password actions get
    /// an empty prompt and are forced to GenerateAndInsert. Password options are created when
    /// missing, checked with the generator's own rules and then stripped of repeated characters, so
    /// "..-" becomes ".-".
    /// </summary>
    private static void NormalizeActionConfiguration(RewriteAction action)
    {
        if (action.Type == RewriteActionType.Ai)
        {
            action.Prompt = RequireText(action.Prompt, "Action prompts cannot be empty.");
            action.PasswordOptions = null;
            return;
        }

        action.Prompt = string.Empty;
        action.ExecutionMode = ActionExecutionMode.GenerateAndInsert;

        if (action.Type == RewriteActionType.Guid)
        {
            action.PasswordOptions = null;
            return;
        }

        action.PasswordOptions ??= new SecurePasswordOptions();

        if (!NativeActionOutputGenerator.TryValidatePasswordOptions(
            action.PasswordOptions, out var validationError))
        {
            throw new SettingsValidationException(
                $"Action '{action.Name}' is invalid: {validationError}");
        }

        action.PasswordOptions.SpecialCharacters = new string(
            action.PasswordOptions.SpecialCharacters.Distinct().ToArray());
    }

    private static string RequireText(string value, string errorMessage)
    {
        // A null value counts as empty, so it throws rather than being stored.
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            throw new SettingsValidationException(errorMessage);
        }

        return trimmed;
    }

    private static string? NormalizeOptionalText(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
