/*
 * Holds the outcome of a hot-key registration: success keeps a disposable registration, failure
 * keeps an error message.
 */
namespace Talrelix.Core.Abstractions;

public sealed record HotKeyRegistrationResult(
    IAsyncDisposable? Registration,
    string? ErrorMessage)
{
    /// <summary>
    /// A record built directly with both values set counts as a failure, because success needs a
    /// registration and no message.
    /// </summary>
    public bool IsSuccess => Registration is not null && ErrorMessage is null;

    public static HotKeyRegistrationResult Success(IAsyncDisposable registration)
        => new(registration, null);

    public static HotKeyRegistrationResult Failure(string errorMessage)
        => new(null, errorMessage);
}
