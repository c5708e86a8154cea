/*
 * Declares a session that exposes a completion message as text.
 */
namespace Talrelix.Core.Abstractions;

public interface IManualTextApplicationSession
{
    string CompletionMessage { get; }
}
