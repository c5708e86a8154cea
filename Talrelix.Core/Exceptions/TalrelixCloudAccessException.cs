/*
 * Error from cloud access that carries a string code for callers to branch on and an optional
 * numeric status code.
 */
namespace Talrelix.Core.Exceptions;

public class TalrelixCloudAccessException : Exception
{
    public TalrelixCloudAccessException(
        string code,
        string message,
        int? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }

    public int? StatusCode { get; }
}
