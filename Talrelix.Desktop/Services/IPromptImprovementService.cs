/*
 * Asynchronously improves a prompt from an execution mode, the clarification questions, optional
 * answers and a cancellation token, yielding a PromptImprovementResult.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public interface IPromptImprovementService
{
    Task<PromptImprovementResult> ImproveAsync(
        string prompt,
        ActionExecutionMode executionMode,
        IReadOnlyList<string> clarificationQuestions,
        string? clarificationAnswers,
        CancellationToken cancellationToken = default);
}
