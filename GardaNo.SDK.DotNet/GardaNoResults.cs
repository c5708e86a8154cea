/*
 * Immutable result records report how each SDK operation ended: sent at once, queued for a later
 * retry, or failed, with an optional error text. Each record pairs a Sent flag with a Queued flag,
 * and its static factories give the allowed combinations; none of them sets both flags. Feedback
 * and upload results also carry an Id and a timestamp, which are only meaningful when Sent is
 * true.
 */
namespace GardaNo.SDK.DotNet;

public sealed record GardaNoTelemetryResult(bool Sent, bool Queued, string? Error = null)
{
    /// <summary>
    /// One shared instance is returned on every access; records are immutable, so reuse cannot leak
    /// changes between callers.
    /// </summary>
    public static GardaNoTelemetryResult SentNow { get; } = new(true, false, null);
    public static GardaNoTelemetryResult QueuedForRetry(string? error = null) => new(false, true, error);
    public static GardaNoTelemetryResult Failed(string? error = null) => new(false, false, error);
    /// <summary>
    /// Has the same field values as Failed() with no error, so record equality cannot tell the two
    /// apart.
    /// </summary>
    public static GardaNoTelemetryResult Disabled() => new(false, false);
}

public sealed record GardaNoCrashResult(bool Sent, bool Queued, string? Error = null)
{
    public static GardaNoCrashResult SentNow { get; } = new(true, false, null);
    public static GardaNoCrashResult QueuedForRetry(string? error = null) => new(false, true, error);
    public static GardaNoCrashResult Failed(string? error = null) => new(false, false, error);
}

public sealed record GardaNoFeedbackResult(
    bool Sent,
    bool Queued = false,
    string? Id = null,
    DateTimeOffset? CreatedAtUtc = null,
    string? Error = null)
{
    public static GardaNoFeedbackResult QueuedForRetry(string? error = null) => new(false, true, Error: error);
    /// <summary>
    /// Queued falls back to its default of false, so this differs from QueuedForRetry only in that
    /// flag.
    /// </summary>
    public static GardaNoFeedbackResult Failed(string? error = null) => new(false, Error: error);
}

public sealed record GardaNoLikeResult(bool Sent, bool Queued = false, string? Error = null)
{
    public static GardaNoLikeResult SentNow { get; } = new(true, false, null);
    public static GardaNoLikeResult QueuedForRetry(string? error = null) => new(false, true, error);
    public static GardaNoLikeResult Failed(string? error = null) => new(false, false, error);
}

public sealed record GardaNoSurveyResult(bool Sent, bool Queued = false, string? Error = null)
{
    public static GardaNoSurveyResult SentNow { get; } = new(true, false, null);
    public static GardaNoSurveyResult QueuedForRetry(string? error = null) => new(false, true, error);
    public static GardaNoSurveyResult Failed(string? error = null) => new(false, false, error);
}

public sealed record GardaNoUploadResult(
    string Id,
    string FileName,
    DateTimeOffset UploadedAtUtc,
    bool Sent = true,
    bool Queued = false,
    string? Error = null)
{
    /// <summary>
    /// Id and UploadedAtUtc hold placeholder values here, so callers should check Sent or Queued
    /// rather than the Id.
    /// </summary>
    public static GardaNoUploadResult QueuedForRetry(string fileName, string? error = null)
        => new(string.Empty, fileName, DateTimeOffset.UnixEpoch, Sent: false, Queued: true, Error: error);
    public static GardaNoUploadResult Failed(string fileName, string? error = null)
        => new(string.Empty, fileName, DateTimeOffset.UnixEpoch, Sent: false, Queued: false, Error: error);
}
