/*
 * Performs one Responses API call shared by the OpenAI and LM Studio providers. ProcessAsync
 * builds the JSON body from the formatted instructions and input, and adds a bearer token only
 * when one is supplied. It posts the body and parses the reply. Every failure becomes an
 * InvalidOperationException whose text names the provider: a body that is not JSON, a non-success
 * status, or a reply with no output text.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Providers.OpenAI;

internal static class OpenAiCompatibleApi
{
    public const string ResponsesResource = "responses";

    public static async Task<AiResponse> ProcessAsync(
        HttpClient httpClient,
        Uri endpoint,
        AiRequest request,
        string model,
        string providerName,
        string? bearerToken,
        string? reasoningEffort,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);

        var apiRequest = new OpenAiResponseRequest(
            model,
            AiPromptFormatter.CreateInstructions(request),
            AiPromptFormatter.CreateInput(request),
            false,
            reasoningEffort is null ? null : new OpenAiReasoning(reasoningEffort));

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(apiRequest)
        };

        // A blank token sends no Authorization header at all, which is how LM Studio calls go out.
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            message.Headers.Authorization = new(
                "Bearer",
                bearerToken.Trim());
        }

        using var response = await httpClient.SendAsync(
            message,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        JsonDocument document;
        try
        {
            // The body is parsed before the status is checked so an error status can still report
            // the server's own message. Any non-JSON body, whatever its status, is reported as an
            // invalid response with the status code.
            document = JsonDocument.Parse(responseContent);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(AppLocalizer.Format("Provider_InvalidResponse", providerName, (int)response.StatusCode), exception);
        }

        using (document)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    OpenAiResponseParser.ExtractError(document.RootElement) ??
                    AppLocalizer.Format("Provider_HttpError", providerName, (int)response.StatusCode));
            }

            // A successful status is not enough on its own: a reply without non-blank output text
            // still fails.
            var outputText = OpenAiResponseParser.ExtractOutputText(document.RootElement);
            if (string.IsNullOrWhiteSpace(outputText))
            {
                throw new InvalidOperationException(AppLocalizer.Format("Provider_EmptyResponse", providerName));
            }

            return new AiResponse(outputText);
        }
    }

    private sealed record OpenAiResponseRequest(
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("instructions")] string Instructions,
        [property: JsonPropertyName("input")] string Input,
        [property: JsonPropertyName("store")] bool Store,
        [property: JsonPropertyName("reasoning"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] OpenAiReasoning? Reasoning);

    private sealed record OpenAiReasoning([property: JsonPropertyName("effort")] string Effort);
}
