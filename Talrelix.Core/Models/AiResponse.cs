/*
 * Immutable record with one string: the replacement text for a selection.
 */
namespace Talrelix.Core.Models;

public sealed record AiResponse(string ReplacementText);
