/*
 * Immutable sign-in status record whose derived flags compare Status against fixed strings.
 */
namespace Talrelix.Core.Models;

public sealed record TalrelixSignInStatus(
    string Status,
    Guid? AccountId,
    string Email,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The ordinal comparison is case-sensitive, so "Completed" or a null Status gives false.
    /// </summary>
    public bool IsCompleted => string.Equals(Status, "completed", StringComparison.Ordinal);

    /// <summary>
    /// Matches only the exact string "expired".
    /// </summary>
    public bool IsExpired => string.Equals(Status, "expired", StringComparison.Ordinal);
}
