/*
 * Reads Responses API JSON replies for OpenAiCompatibleApi and OpenAiProvider. It pulls out the
 * generated text, or the error message on a failed call. Both methods return null rather than
 * throwing when the expected shape is absent.
 */
using System.Text;
using System.Text.Json;

namespace Talrelix.Providers.OpenAI;

internal static class OpenAiResponseParser
{
    public static string? ExtractOutputText(JsonElement response)
    {
        // A top-level string "output_text" is used as is and skips the item walk, even when it is
        // empty.
        if (response.TryGetProperty("output_text", out var outputText) && outputText.ValueKind == JsonValueKind.String)
        {
            return outputText.GetString();
        }

        if (!response.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Otherwise every content part of type "output_text", across all output items, is joined
        // in order with no separator. For example, parts "Hel" and "lo" give "Hello".
        var builder = new StringBuilder();
        foreach (var outputItem in output.EnumerateArray())
        {
            if (!outputItem.TryGetProperty("content", out var contentItems) ||
                contentItems.ValueKind != JsonValueKind.Array)
            {
                // Items without a content array are skipped rather than treated as malformed.
                continue;
            }

            foreach (var contentItem in contentItems.EnumerateArray())
            {
                if (!contentItem.TryGetProperty("type", out var type) ||
                    type.ValueKind != JsonValueKind.String ||
                    !string.Equals(type.GetString(), "output_text", StringComparison.Ordinal) ||
                    !contentItem.TryGetProperty("text", out var text) ||
                    text.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                builder.Append(text.GetString());
            }
        }

        // Returning null when nothing matched lets callers report an empty response.
        return builder.Length > 0 ? builder.ToString() : null;
    }

    public static string? ExtractError(JsonElement response)
    {
        // Only an "error" object with a string "message" produces text; any other shape gives
        // null, so callers fall back to their generic status message.
        if (!response.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return error.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
            ? message.GetString()
            : null;
    }
}
