/*
 * Sends rewrite requests to OpenAI's Responses API and checks a model and key pair against the
 * models endpoint. ProcessAsync reads the saved settings and validates them with EnsureConfigured.
 * It then fetches the API key from the secret store by its reference and delegates the request to
 * OpenAiCompatibleApi, with a reasoning effort chosen from the model name. TestConfigurationAsync
 * uses only the model and key passed in the request and never touches the stores. It succeeds when
 * OpenAI returns a JSON object with an id for that model.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Providers.OpenAI;

/// <summary>
/// Processes rewrite instructions with the OpenAI Responses API.
/// </summary>
public sealed class OpenAiProvider(
    HttpClient httpClient,
    ISettingsStore settingsStore,
    ISecretStore secretStore) : IAiProvider, IAiProviderConfigurationTester, IDisposable
{
    /// <inheritdoc />
    public string Id { get; } = "openai";

    /// <inheritdoc />
    public string ProviderId => Id;

    /// <inheritdoc />
    public async Task<AiResponse> ProcessAsync(AiRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Prompt);

        var appSettings = await settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var providerSettings = appSettings.AiProvider;
        EnsureConfigured(providerSettings);

        // The null-forgiving operator is backed by EnsureConfigured, which has already rejected a
        // blank SecretReference.
        var apiKey = await secretStore.GetAsync(providerSettings.SecretReference!, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_CredentialMissing", "OpenAI"));
        }

        var endpoint = new Uri(httpClient.BaseAddress ?? new Uri("https://api.openai.com/v1/"), OpenAiCompatibleApi.ResponsesResource);
        return await OpenAiCompatibleApi.ProcessAsync(
            httpClient,
            endpoint,
            request,
            providerSettings.Model,
            "OpenAI",
            apiKey,
            CreateReasoningEffort(providerSettings.Model),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases the HTTP client.
    /// </summary>
    public void Dispose()
    {
        httpClient.Dispose();
    }

    /// <inheritdoc />
    public async Task<AiProviderConfigurationTestResult> TestConfigurationAsync(AiProviderConfigurationTestRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Model);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ApiKey);

        var endpoint = new Uri(
            httpClient.BaseAddress ?? new Uri("https://api.openai.com/v1/"),
            "models/" + Uri.EscapeDataString(request.Model.Trim()));

        using var message = new HttpRequestMessage(HttpMethod.Get, endpoint);
        message.Headers.Authorization = new("Bearer", request.ApiKey.Trim());

        HttpResponseMessage response;
        // Only the send is wrapped, so only a transport failure becomes the localized connection
        // error; later failures carry their own messages.
        try
        {
            response = await httpClient.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException(AppLocalizer.Get("Provider_OpenAiConnectionFailed"), exception);
        }

        using (response)
        {
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A rejected key or unknown model surfaces as OpenAI's own error message when the
                // body carries one.
                throw new InvalidOperationException(ExtractError(responseContent, (int)response.StatusCode));
            }

            try
            {
                using var document = JsonDocument.Parse(responseContent);
                // A 2xx reply still counts as invalid unless its root has a non-blank id.
                if (!document.RootElement.TryGetProperty("id", out var id) ||
                    string.IsNullOrWhiteSpace(id.GetString()))
                {
                    throw new JsonException();
                }
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException(AppLocalizer.Format("Provider_InvalidResponse", "OpenAI", (int)response.StatusCode), exception);
            }
        }

        // Unlike LM Studio, no model list is returned, because the test checks a single named
        // model.
        return new AiProviderConfigurationTestResult(Array.Empty<string>());
    }

    /// <summary>
    /// Falls back to the generic HTTP error text both when the body is not JSON and when it holds
    /// no error message.
    /// </summary>
    private static string ExtractError(string responseContent, int statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(responseContent);
            return OpenAiResponseParser.ExtractError(document.RootElement) ??
                AppLocalizer.Format("Provider_HttpError", "OpenAI", statusCode);
        }
        catch (JsonException)
        {
            return AppLocalizer.Format("Provider_HttpError", "OpenAI", statusCode);
        }
    }

    /// <summary>
    /// The checks run in order and the first failure wins: wrong provider, then missing model, then
    /// missing key reference.
    /// </summary>
    private static void EnsureConfigured(AiProviderSettings settings)
    {
        if (!string.Equals(settings.ProviderId, "openai", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_NotConfigured", "OpenAI"));
        }

        if (string.IsNullOrWhiteSpace(settings.Model))
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_ModelRequired", "OpenAI"));
        }

        if (string.IsNullOrWhiteSpace(settings.SecretReference))
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_CredentialRequired", "OpenAI"));
        }
    }

    /// <summary>
    /// Models whose name starts with "gpt-5", in any case, get effort "none"; for example
    /// "GPT-5-mini" yields "none". Any other name, such as "gpt-4o", yields null, so no reasoning
    /// field is sent.
    /// </summary>
    private static string? CreateReasoningEffort(string model)
    {
        return model.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase) ? "none" : null;
    }
}
