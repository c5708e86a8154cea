/*
 * Signals that text selection needs a permission; it carries only a message.
 */
namespace Talrelix.Core.Exceptions;

public sealed class TextSelectionPermissionRequiredException : Exception
{
    public TextSelectionPermissionRequiredException(string message)
        : base(message)
    {
    }
}
