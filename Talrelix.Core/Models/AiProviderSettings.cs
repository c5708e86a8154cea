/*
 * Carries the chosen provider, its model, endpoint and secret reference, and named per-provider
 * configurations.
 */
namespace Talrelix.Core.Models;

public sealed class AiProviderSettings
{
    public string? ProviderId { get; set; }
    public string? Model { get; set; }
    public Uri? Endpoint { get; set; }
    public string? SecretReference { get; set; }
    public bool? HasStoredCredential { get; set; }
    public bool WasExplicitlySelected { get; set; }
    /// <summary>
    /// Keys compare ordinally, so names differing only in case are separate entries.
    /// </summary>
    public Dictionary<string, AiProviderConfiguration> Configurations { get; set; } =
        new(StringComparer.Ordinal);
}
