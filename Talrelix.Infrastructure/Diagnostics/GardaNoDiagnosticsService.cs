/*
 * Sends lifecycle events, action events, crash reports, feedback and likes through a
 * GardaNoClient. It acts only while the client's telemetry is enabled and the service is not
 * disposed. StartAsync and StopAsync run one at a time under a semaphore and toggle _started.
 * Foreground, background and action events are dropped unless a session has started. Crash text is
 * masked and truncated before upload. Feedback and like calls turn the client's sent and queued
 * flags into a DiagnosticDeliveryResult.
 */
using GardaNo.SDK.DotNet;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using System.Text.RegularExpressions;

namespace Talrelix.Infrastructure.Diagnostics;

internal sealed partial class GardaNoDiagnosticsService : IAppDiagnosticsService, IDisposable
{
    private readonly GardaNoClient _client;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private bool _started;
    private bool _disposed;

    public GardaNoDiagnosticsService(GardaNoClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Checking _disposed first stops the client from being used after Dispose.
    /// </summary>
    public bool IsEnabled => !_disposed && _client.Telemetry.Enabled;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return;
        }

        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second call after a successful start returns here, so install and session events
            // are recorded once per start.
            if (_started) return;
            await _client.RetryPendingAsync(cancellationToken).ConfigureAwait(false);
            await _client.Telemetry.RecordInstallOrUpdateAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            await _client.Telemetry.StartSessionAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // The flag is set once the session exists, so if a later step throws, StopAsync can
            // still close that session.
            _started = true;
            await _client.Telemetry.RecordAppDeviceInfoAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            await _client.Telemetry.RecordAppStartedAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_started) return;
            // Cleared before the close calls, so later tracking stops at once even if those calls
            // fail.
            _started = false;
            await _client.Telemetry.RecordAppClosedAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            await _client.Telemetry.EndSessionAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// _started is read without the gate, so an event may be dropped while a start is still in
    /// progress.
    /// </summary>
    public Task RecordForegroundedAsync(CancellationToken cancellationToken = default) =>
        IsEnabled && _started
            ? _client.Telemetry.RecordAppForegroundedAsync(cancellationToken: cancellationToken)
            : Task.CompletedTask;

    public Task RecordBackgroundedAsync(CancellationToken cancellationToken = default) =>
        IsEnabled && _started
            ? _client.Telemetry.RecordAppBackgroundedAsync(cancellationToken: cancellationToken)
            : Task.CompletedTask;

    public Task RecordSuccessfulActionAsync(
        RewriteActionType actionType,
        ActionExecutionMode executionMode,
        CancellationToken cancellationToken = default)
    {
        return TrackAsync(
            "action_completed",
            new Dictionary<string, object?>
            {
                ["actionType"] = actionType.ToString(),
                ["executionMode"] = executionMode.ToString()
            },
            cancellationToken);
    }

    internal async Task ReportUnhandledExceptionAsync(
        Exception exception,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (!IsEnabled) return;

        // The type name is capped at 200 characters, the message at 4,000 and the full exception
        // text at 65,536. Masking runs first, so the replacement text counts toward each cap.
        await _client.Crashes.ReportAsync(
            Limit(exception.GetType().FullName ?? exception.GetType().Name, 200),
            Limit(Sanitize(exception.Message), 4_000),
            Limit(Sanitize(exception.ToString()), 64 * 1024),
            "unhandled_exception",
            new Dictionary<string, object?>
            {
                ["operation"] = "unhandled_exception",
                ["handled"] = false
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public void CaptureUnhandledException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The report is started without being awaited, so the caller returns immediately.
        if (IsEnabled) _ = ReportUnhandledExceptionAsync(exception);
    }

    public async Task<DiagnosticDeliveryResult> SendFeedbackAsync(
        FeedbackRequest feedback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        var title = feedback.Title.Trim();
        var message = feedback.Message.Trim();
        // Input is validated before the enabled check, so empty input reports the required-fields
        // message even when diagnostics are off.
        if (title.Length == 0 || message.Length == 0)
        {
            return DiagnosticDeliveryResult.Failed(AppLocalizer.Get("Diagnostics_SubjectAndMessageRequired"));
        }
        if (!IsEnabled)
        {
            return DiagnosticDeliveryResult.Failed(AppLocalizer.Get("Diagnostics_NotConfigured"));
        }

        var result = await _client.Feedback.SendFeedbackAsync(
            feedback.Category == FeedbackCategory.Bug
                ? GardaNoFeedbackType.Bug
                : GardaNoFeedbackType.Suggestion,
            title,
            message,
            NormalizeOptional(feedback.ContactEmail),
            source: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return ToDeliveryResult(result.Sent, result.Queued);
    }

    public async Task<DiagnosticDeliveryResult> SendAppLikeAsync(
        bool liked,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return DiagnosticDeliveryResult.Failed(AppLocalizer.Get("Diagnostics_NotConfigured"));
        }
        var result = await _client.Like.SendAsync(liked, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return ToDeliveryResult(result.Sent, result.Queued);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifecycleGate.Dispose();
    }

    private async Task TrackAsync(
        string eventName,
        IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled || !_started) return;
        await _client.Telemetry.TrackAsync(eventName, properties, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// An immediate send wins over queuing. If the item was neither sent nor queued, the result is
    /// a failure with the save-failed text.
    /// </summary>
    private static DiagnosticDeliveryResult ToDeliveryResult(bool sent, bool queued)
    {
        if (sent)
        {
            return DiagnosticDeliveryResult.SentNow();
        }

        return queued
            ? DiagnosticDeliveryResult.QueuedForRetry()
            : DiagnosticDeliveryResult.Failed(AppLocalizer.Get("Diagnostics_SaveFailed"));
    }

    private static string Sanitize(string value)
    {
        var masked = value;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            // Case-insensitive replacement of the user profile path with "~" removes the local
            // user folder from messages and stack traces.
            masked = masked.Replace(profile, "~", StringComparison.OrdinalIgnoreCase);
        }
        // Then replaces every CredentialPattern match with "[redacted]".
        return CredentialPattern().Replace(masked, "[redacted]");
    }

    private static string Limit(string value, int maximumLength)
        => value.Length <= maximumLength ? value : value[..maximumLength];

    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Case-insensitive. Matches a word starting with either listed prefix, followed by at least 8
    /// letters, digits, underscores or hyphens.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:sk[-_]|jmhpk_)[a-z0-9_-]{8,}")]
    private static partial Regex CredentialPattern();
}
