/*
 * Holds the rating-prompt counters and timestamps that JsonDiagnosticStateStore saves as
 * camel-case JSON; a new instance has every field null, zero or false.
 */
namespace Talrelix.Infrastructure.Diagnostics;

internal sealed class DiagnosticState
{
    public DateTimeOffset? FirstLaunchUtc { get; set; }
    public int SuccessfulActions { get; set; }
    public DateTimeOffset? LastPromptUtc { get; set; }
    public string? LastPromptedVersion { get; set; }
    public DateTimeOffset? SnoozeUntilUtc { get; set; }
    public bool DidOptOut { get; set; }
    public bool DidSubmitResponse { get; set; }
    public DateTimeOffset? AutomaticStoreReviewAttemptedUtc { get; set; }
}
