/*
 * Sends rewrite requests to an LM Studio server through its OpenAI-compatible API, using the
 * endpoint and model from the stored settings. ProcessAsync loads the settings, checks that LM
 * Studio is the selected provider, and builds the responses URL. It picks a model, then hands the
 * actual exchange to OpenAiCompatibleApi. When no model is configured, ResolveModelAsync and
 * TestConfigurationAsync both call ListModelsAsync, which reads the server's model list.
 * CreateEndpoint turns whatever base address the user typed into the URL of the needed resource,
 * so each call builds its own URL.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Providers.OpenAI;

/// <summary>
/// Processes rewrite instructions with LM Studio's OpenAI-compatible Responses API.
/// </summary>
public sealed class LmStudioProvider(HttpClient httpClient, ISettingsStore settingsStore) : IAiProvider, IAiProviderConfigurationTester, IDisposable
{
    /// <inheritdoc />
    public string Id { get; } = "lm-studio";

    /// <inheritdoc />
    public string ProviderId => Id;

    /// <inheritdoc />
    public async Task<AiResponse> ProcessAsync(AiRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Prompt);

        var settings = await settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var providerSettings = settings.AiProvider;
        EnsureConfigured(providerSettings);

        // With no endpoint configured, the server is assumed to be local; the trailing slash keeps
        // "v1" in the path when CreateEndpoint combines it.
        var baseEndpoint = providerSettings.Endpoint ?? new Uri("http://localhost:1234/v1/");
        var endpoint = CreateEndpoint(baseEndpoint, OpenAiCompatibleApi.ResponsesResource);

        // The try covers both the model lookup and the rewrite request, so a transport failure in
        // either one surfaces as the same localized connection error.
        try
        {
            var model = await ResolveModelAsync(baseEndpoint, providerSettings.Model, cancellationToken).ConfigureAwait(false);
            return await OpenAiCompatibleApi.ProcessAsync(
                httpClient,
                endpoint,
                request,
                model,
                "LM Studio",
                null,
                null,
                cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // The message names the responses URL even when the failure came from the model list
            // request.
            throw new InvalidOperationException(AppLocalizer.Format("Provider_LmStudioConnectionFailed", endpoint), exception);
        }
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
        ArgumentNullException.ThrowIfNull(request.Endpoint);

        try
        {
            // The test returns the server's model ids so they can be offered for selection, and
            // sends no prompt.
            var models = await ListModelsAsync(request.Endpoint, cancellationToken).ConfigureAwait(false);
            return new AiProviderConfigurationTestResult(models);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_LmStudioConnectionFailed", request.Endpoint), exception);
        }
    }

    private static void EnsureConfigured(AiProviderSettings settings)
    {
        // Ordinal comparison means the provider id must match exactly, including case.
        if (!string.Equals(settings.ProviderId, "lm-studio", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_NotConfigured", "LM Studio"));
        }
    }

    /// <summary>
    /// A configured model always wins and is used without contacting the server. Otherwise the
    /// choice is only unambiguous when exactly one model is listed; zero or several models throw
    /// distinct localized errors instead of guessing.
    /// </summary>
    private async Task<string> ResolveModelAsync(Uri baseEndpoint, string configuredModel, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(configuredModel))
        {
            return configuredModel.Trim();
        }

        var models = await ListModelsAsync(baseEndpoint, cancellationToken).ConfigureAwait(false);
        return models.Length switch
        {
            0 => throw new InvalidOperationException(AppLocalizer.Get("Provider_LmStudioNoModel")),
            1 => models[0],
            _ => throw new InvalidOperationException(AppLocalizer.Get("Provider_LmStudioMultipleModels"))
        };
    }

    private async Task<string[]> ListModelsAsync(Uri baseEndpoint, CancellationToken cancellationToken)
    {
        var modelsEndpoint = CreateEndpoint(baseEndpoint, "models");
        using var response = await httpClient.GetAsync(modelsEndpoint, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, but a failed status reports only the numeric
        // code.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // This is thrown outside the try below, so it reaches the caller as is rather than
            // being rewrapped as an invalid model list.
            throw new InvalidOperationException(AppLocalizer.Format("Provider_LmStudioModelListFailed", (int)response.StatusCode));
        }

        try
        {
            using var document = JsonDocument.Parse(content);
            if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException(AppLocalizer.Get("Provider_LmStudioModelListMissingData"));
            }

            // Ids are trimmed, blanks and entries without an id are dropped, and duplicates are
            // removed by exact match. For example, data [{"id":" a "},{"id":"a"},{}] yields ["a"].
            return data.EnumerateArray()
                .Select(item => item.TryGetProperty("id", out var id) ? id.GetString()?.Trim() : null)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new InvalidOperationException(AppLocalizer.Get("Provider_LmStudioModelListInvalid"), exception);
        }
    }

    private static Uri CreateEndpoint(Uri baseEndpoint, string resource)
    {
        var basePath = baseEndpoint.AbsolutePath.TrimEnd('/');
        // A base that already points at the requested resource is returned unchanged, along with
        // any query it carries.
        if (basePath.EndsWith("/" + resource, StringComparison.OrdinalIgnoreCase))
        {
            return baseEndpoint;
        }

        // A base that points at the other known resource is cut back to its parent. For example,
        // "/v1/responses" becomes "/v1", so asking for "models" gives "/v1/models".
        if (basePath.EndsWith("/responses", StringComparison.OrdinalIgnoreCase) ||
            basePath.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
        {
            basePath = basePath[..basePath.LastIndexOf('/')];
        }

        var apiPath = basePath.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? resource
            : "v1/" + resource;

        // The URL is rebuilt from scheme, host and port plus the path only. The added trailing
        // slash makes the relative apiPath append to the path instead of replacing its last
        // segment.
        var directoryEndpoint = new Uri(baseEndpoint.GetLeftPart(UriPartial.Authority) + basePath + "/");
        return new Uri(directoryEndpoint, apiPath);
    }

}
