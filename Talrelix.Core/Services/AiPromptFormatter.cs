/*
 * Turns an AiRequest into the text sent to the AI service. CreateInstructions appends fixed output
 * rules to the trimmed prompt. CreateInput sends the selected text unchanged, or a fixed
 * generation request when the selection is blank. CreateTaskInput packs the prompt and that input
 * into one message with labeled sections.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Services;

public static class AiPromptFormatter
{
    private const string OutputInstructions =
        "Return only the requested final text. Do not add explanations, labels, " +
        "quotes, or Markdown fences.";

    private const string GenerationInput = "Generate the requested text now.";

    public static string CreateInstructions(AiRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Prompt);

        return request.Prompt.Trim() + "\n\n" + OutputInstructions;
    }

    public static string CreateInput(AiRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        return string.IsNullOrWhiteSpace(request.SelectedText)
            ? GenerationInput
            : request.SelectedText;
    }

    public static string CreateTaskInput(AiRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Prompt);

        return $"TASK:\n{request.Prompt.Trim()}\n\nINPUT TEXT:\n{CreateInput(request)}";
    }
}
