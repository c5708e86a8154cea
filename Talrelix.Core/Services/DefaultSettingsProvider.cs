/*
 * Builds a fresh settings object from a default shortcut and an optional provider template.
 * Without a template, the provider is set to a fixed ID and the model and endpoint stay null. With
 * a template, its values are copied, and a null ProviderId means no configuration entry. The
 * active provider gets the same Configurations entry that the validator keeps. The shortcut is
 * copied into a new instance, so later edits to the settings leave the stored default unchanged.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Core.Services;

public sealed class DefaultSettingsProvider(
    KeyboardShortcut keyboardShortcut,
    AiProviderSettings? aiProvider = null) : ISettingsDefaults
{
    private readonly KeyboardShortcut defaultKeyboardShortcut = keyboardShortcut;
    private readonly AiProviderSettings? aiProvider = aiProvider;

    public RewriteSettings Create()
    {
        var providerId = aiProvider is null ? "talrelix-cloud" : aiProvider.ProviderId;
        var model = aiProvider?.Model;
        var endpoint = aiProvider?.Endpoint;
        var configurations = new Dictionary<string, AiProviderConfiguration>(StringComparer.Ordinal);
        if (providerId is not null)
        {
            configurations[providerId] = new AiProviderConfiguration
            {
                Model = model,
                Endpoint = endpoint
            };
        }

        return new RewriteSettings
        {
            AiProvider = new AiProviderSettings
            {
                ProviderId = providerId,
                Model = model,
                Endpoint = endpoint,
                SecretReference = aiProvider?.SecretReference,
                HasStoredCredential = aiProvider?.HasStoredCredential == true,
                Configurations = configurations
            },
            KeyboardShortcut = new KeyboardShortcut
            {
                Modifiers = defaultKeyboardShortcut.Modifiers,
                Key = defaultKeyboardShortcut.Key
            }
        };
    }
}
