/*
 * Outcome of a diagnostic delivery; the three factory methods each set at most one of Sent and
 * Queued.
 */
namespace Talrelix.Core.Models;

public sealed record DiagnosticDeliveryResult(bool Sent, bool Queued, string? ErrorMessage = null)
{
    /// <summary>
    /// Queued counts as accepted, so only both-false results, such as Failed() builds, report
    /// false.
    /// </summary>
    public bool IsAccepted => Sent || Queued;

    public static DiagnosticDeliveryResult SentNow()
    {
        return new DiagnosticDeliveryResult(true, false);
    }

    public static DiagnosticDeliveryResult QueuedForRetry()
    {
        return new DiagnosticDeliveryResult(false, true);
    }

    public static DiagnosticDeliveryResult Failed(string? errorMessage = null)
    {
        return new DiagnosticDeliveryResult(false, false, errorMessage);
    }
}
