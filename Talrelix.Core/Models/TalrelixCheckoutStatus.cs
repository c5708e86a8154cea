/*
 * Checkout attempt status compared ordinally, so case must match exactly. Completed, failed,
 * canceled and expired are terminal; any other status is not.
 */
namespace Talrelix.Core.Models;

public sealed record TalrelixCheckoutStatus(
	Guid AttemptId,
	string ProductId,
	string Status,
	DateTimeOffset ExpiresAt)
{
	public bool IsCompleted => string.Equals(Status, "completed", StringComparison.Ordinal);

	public bool IsTerminal => IsCompleted
		|| string.Equals(Status, "failed", StringComparison.Ordinal)
		|| string.Equals(Status, "canceled", StringComparison.Ordinal)
		|| string.Equals(Status, "expired", StringComparison.Ordinal);
}
