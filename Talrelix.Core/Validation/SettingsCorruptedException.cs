/*
 * Exception type that carries a message and an optional inner cause.
 */
namespace Talrelix.Core.Validation;

public sealed class SettingsCorruptedException : Exception
{
    public SettingsCorruptedException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
