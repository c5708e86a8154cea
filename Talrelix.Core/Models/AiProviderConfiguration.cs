/*
 * Holds an optional model name and endpoint for one provider configuration.
 */
namespace Talrelix.Core.Models;

public sealed class AiProviderConfiguration
{
    public string? Model { get; set; }
    public Uri? Endpoint { get; set; }
}
