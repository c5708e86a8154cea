/*
 * Exception type that carries only a message.
 */
namespace Talrelix.Core.Validation;

public sealed class SettingsValidationException : Exception
{
    public SettingsValidationException(string message)
        : base(message)
    {
    }
}
