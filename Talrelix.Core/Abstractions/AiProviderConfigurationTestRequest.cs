/*
 * Carries a model name, an optional endpoint and an optional API key to a provider-specific
 * tester, which returns the model names it reports as available.
 */
namespace Talrelix.Core.Abstractions;

public sealed record AiProviderConfigurationTestRequest(
    string Model,
    Uri? Endpoint,
    string? ApiKey);

public sealed record AiProviderConfigurationTestResult(
    IReadOnlyList<string> AvailableModels);

public interface IAiProviderConfigurationTester
{
    string ProviderId { get; }

    Task<AiProviderConfigurationTestResult> TestConfigurationAsync(
        AiProviderConfigurationTestRequest request,
        CancellationToken cancellationToken);
}
