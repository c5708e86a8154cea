/*
 * Pairs the text the user selected with the prompt to apply.
 */
namespace Talrelix.Core.Models;

public sealed record AiRequest(string SelectedText, string Prompt);
