/*
 * Declares capture of a text selection session; the result is nullable.
 */
namespace Talrelix.Core.Abstractions;

public interface ITextSelectionService
{
    Task<ITextSelectionSession?> CaptureAsync(CancellationToken cancellationToken = default);
}
