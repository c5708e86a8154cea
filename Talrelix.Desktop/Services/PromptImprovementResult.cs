namespace Talrelix.Desktop.Services;

/// <summary>
/// The answer of "Improve with AI": an improved instruction, or questions to answer first.
/// </summary>
public sealed record PromptImprovementResult(string? ImprovedPrompt, IReadOnlyList<string> ClarificationQuestions)
{
    public bool NeedsClarification => ClarificationQuestions.Count > 0;
}
