/*
 * Builds a request from an action's instruction, its execution mode and any earlier clarification
 * round, sends it to the AI provider chosen in settings, and turns the reply into a
 * PromptImprovementResult. Parse extracts the JSON object leniently and falls back to the raw
 * reply text. A result with neither questions nor an improved instruction is treated as an error.
 */
using System.Text;
using System.Text.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Asks the active AI provider to improve an action's instruction, or to ask what it needs to know
/// first. The provider answers with JSON holding "improvedPrompt" and "clarificationQuestions"; an
/// answer that is not JSON is taken as the improved instruction itself.
/// </summary>
public sealed class PromptImprovementService(ISettingsStore settingsStore, IEnumerable<IAiProvider> providers)
    : IPromptImprovementService
{
    private const string Instructions =
        "You improve the instruction of a text action that an AI model runs later on text the user selected. " +
        "Make the instruction clear, specific and self-contained, keeping its intent and language. " +
        "If it is too vague to improve and no answers were given, ask up to three short clarification questions instead. " +
        "Answer with one JSON object: {\"improvedPrompt\": string or null, \"clarificationQuestions\": [string]}.";

    public async Task<PromptImprovementResult> ImproveAsync(
        string prompt,
        ActionExecutionMode executionMode,
        IReadOnlyList<string> clarificationQuestions,
        string? clarificationAnswers,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        var settings = await settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var providerId = settings.AiProvider.ProviderId;
        // Providers are matched by exact, case-sensitive id. If none matches the configured id, or
        // that id is null, a localized "not configured" error is thrown.
        var provider = providers.FirstOrDefault(candidate => string.Equals(candidate.Id, providerId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                AppLocalizer.Format("Provider_NotConfigured", AiProviderDisplay.GetName(providerId ?? string.Empty)));

        // The input is made of labelled sections separated by blank lines, e.g.
        // "INSTRUCTION:\nShorten it\n\nRESULT USE:\nThe result replaces the selected text.".
        // QUESTIONS and ANSWERS are appended only when present, so a follow-up round differs from
        // a first request.
        var input = new StringBuilder()
            .Append("INSTRUCTION:\n").Append(prompt.Trim())
            .Append("\n\nRESULT USE:\n").Append(DescribeMode(executionMode));
        if (clarificationQuestions.Count > 0)
        {
            input.Append("\n\nQUESTIONS:\n").AppendJoin('\n', clarificationQuestions);
        }

        if (!string.IsNullOrWhiteSpace(clarificationAnswers))
        {
            input.Append("\n\nANSWERS:\n").Append(clarificationAnswers.Trim());
        }

        var response = await provider
            .ProcessAsync(new AiRequest(input.ToString(), Instructions), cancellationToken)
            .ConfigureAwait(false);
        var result = Parse(response.ReplacementText);
        // Questions alone are a valid answer. Without them, a missing or blank improved
        // instruction means the provider returned nothing usable.
        if (!result.NeedsClarification && string.IsNullOrWhiteSpace(result.ImprovedPrompt))
        {
            throw new InvalidOperationException(
                AppLocalizer.Format("Provider_EmptyResponse", AiProviderDisplay.GetName(provider.Id)));
        }

        return result;
    }

    /// <summary>
    /// Any mode not listed here is described as being shown in a window.
    /// </summary>
    private static string DescribeMode(ActionExecutionMode executionMode) => executionMode switch
    {
        ActionExecutionMode.TransformSelection => "The result replaces the selected text.",
        ActionExecutionMode.GenerateAndInsert => "The result is inserted at the cursor.",
        ActionExecutionMode.GenerateAndCopy => "The result is copied to the clipboard.",
        _ => "The result is shown to the user in a window."
    };

    private static PromptImprovementResult Parse(string text)
    {
        // Stripping backticks and then taking the span from the first '{' to the last '}'
        // tolerates code fences and prose around the object.
        var json = text.Trim().Trim('`');
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try
            {
                using var document = JsonDocument.Parse(json[start..(end + 1)]);
                var root = document.RootElement;
                // Only non-blank string items count as questions. Items of any other kind are
                // dropped.
                var questions = root.TryGetProperty("clarificationQuestions", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        .Select(item => item.GetString()!.Trim())
                        .ToArray()
                    : [];
                var improved = root.TryGetProperty("improvedPrompt", out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()?.Trim()
                    : null;
                // When questions exist the improved instruction is discarded, so a result never
                // carries both.
                return new PromptImprovementResult(questions.Length > 0 ? null : improved, questions);
            }
            catch (JsonException)
            {
            }
        }

        // Reached when there is no brace pair or the span is not valid JSON. The whole trimmed
        // reply, backticks included, becomes the improved instruction.
        return new PromptImprovementResult(text.Trim(), []);
    }
}
