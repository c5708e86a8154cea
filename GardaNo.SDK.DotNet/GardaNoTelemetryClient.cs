/*
 * Records telemetry: install, device info, session start and end, lifecycle events and custom
 * events. Session calls share one session id guarded by a one-slot semaphore, so start, end and
 * event reads never see it half changed. Events carry whatever id is current, or null outside a
 * session. Every send goes through SendAsync, which checks Enabled and hands the payload to the
 * pending processor.
 */
using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoTelemetryClient
{
    private readonly GardaNoCore _core;
    private readonly GardaNoPendingProcessor _processor;
    /// <summary>
    /// Allows one holder at a time; every path that reads or writes _sessionId takes it first.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    private string? _sessionId;

    internal GardaNoTelemetryClient(GardaNoCore core, GardaNoPendingProcessor processor)
    {
        _core = core;
        _processor = processor;
    }

    /// <summary>
    /// Both the settings flag and core availability must hold; SendAsync checks this before every
    /// request.
    /// </summary>
    public bool Enabled => _core.Settings.TelemetryEnabled && _core.Available;

    public Task<GardaNoTelemetryResult> RecordInstallOrUpdateAsync(CancellationToken cancellationToken = default)
    {
        var payload = GardaNoPayloads.Base(_core);
        payload["language"] = GardaNoPlatformDefaults.Language();
        payload["countryCode"] = GardaNoPlatformDefaults.CountryCode();
        payload["timeZone"] = GardaNoPlatformDefaults.TimeZone();
        return SendAsync("telemetry/install", payload, cancellationToken);
    }

    public Task<GardaNoTelemetryResult> RecordAppDeviceInfoAsync(IReadOnlyDictionary<string, object?>? additionalData = null, CancellationToken cancellationToken = default)
    {
        var properties = new Dictionary<string, object?>
        {
            ["source"] = "gardano_sdk_dotnet",
            ["platform"] = _core.Settings.Platform,
            ["appVersion"] = _core.Settings.AppVersion,
            ["buildNumber"] = _core.Settings.BuildNumber,
            ["osVersion"] = _core.Settings.OperatingSystemVersion,
            ["deviceModel"] = _core.Settings.DeviceModel,
            ["language"] = GardaNoPlatformDefaults.Language(),
            ["countryCode"] = GardaNoPlatformDefaults.CountryCode(),
            ["timeZone"] = GardaNoPlatformDefaults.TimeZone(),
            ["additionalData"] = additionalData,
        };
        // The round-trip "O" format gives an ISO 8601 timestamp with its offset, so the server
        // gets an unambiguous instant.
        properties["timestampUtc"] = DateTimeOffset.UtcNow.ToString("O");
        // Routed through TrackAsync, so it carries the current session id and gets the event-name
        // check and exception handling.
        return TrackAsync(GardaNoTelemetryEvents.AppDeviceInfo, properties, cancellationToken: cancellationToken);
    }

    public async Task<GardaNoTelemetryResult> StartSessionAsync(string? sessionId = null, DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default)
    {
        // The wait sits before the try block. A cancelled wait therefore throws to the caller
        // instead of becoming a failed result, and the finally block never releases a slot it did
        // not take.
        await _sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A new start replaces any current id without sending an end for it. A blank argument
            // yields a new GUID as 32 hex digits.
            _sessionId = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString("N") : sessionId.Trim();
            var payload = GardaNoPayloads.Base(_core, occurredAt);
            payload["sessionId"] = _sessionId;
            // The id stays stored even when telemetry is disabled and SendAsync returns Disabled,
            // so later events still pick it up.
            return await SendAsync("telemetry/session/start", payload, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Session start failed safely", error);
            return GardaNoTelemetryResult.Failed();
        }
        finally { _sessionGate.Release(); }
    }

    public async Task<GardaNoTelemetryResult> EndSessionAsync(DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ending with no open session reports Disabled rather than Failed.
            if (_sessionId is null) return GardaNoTelemetryResult.Disabled();
            var sessionId = _sessionId;
            // The id is cleared before sending, so a failed or queued end still closes the session
            // locally.
            _sessionId = null;
            var payload = GardaNoPayloads.Base(_core, occurredAt);
            payload["sessionId"] = sessionId;
            return await SendAsync("telemetry/session/end", payload, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Session end failed safely", error);
            return GardaNoTelemetryResult.Failed();
        }
        finally { _sessionGate.Release(); }
    }

    public Task<GardaNoTelemetryResult> RecordAppStartedAsync(DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default) =>
        TrackAsync("app_started", occurredAt: occurredAt, cancellationToken: cancellationToken);

    public Task<GardaNoTelemetryResult> RecordAppForegroundedAsync(DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default) =>
        TrackAsync("app_foregrounded", occurredAt: occurredAt, cancellationToken: cancellationToken);

    public Task<GardaNoTelemetryResult> RecordAppBackgroundedAsync(DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default) =>
        TrackAsync("app_backgrounded", occurredAt: occurredAt, cancellationToken: cancellationToken);

    public Task<GardaNoTelemetryResult> RecordAppClosedAsync(DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default) =>
        TrackAsync("app_closed", occurredAt: occurredAt, cancellationToken: cancellationToken);

    public async Task<GardaNoTelemetryResult> TrackAsync(string eventName, IReadOnlyDictionary<string, object?>? properties = null, DateTimeOffset? occurredAt = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var normalized = eventName.Trim();
            // Length is measured after trimming. "  " becomes length 0 and is rejected, as is any
            // name over 100 characters.
            if (normalized.Length is 0 or > 100) return GardaNoTelemetryResult.Failed("invalid_event_name");
            string? sessionId;
            // Here the wait is inside the outer try, so cancellation while waiting is logged and
            // returned as failed. The gate is held only to copy the id, not during the send.
            await _sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { sessionId = _sessionId; }
            finally { _sessionGate.Release(); }
            var payload = GardaNoPayloads.Base(_core, occurredAt);
            payload["sessionId"] = sessionId;
            payload["eventName"] = normalized;
            payload["properties"] = properties;
            return await SendAsync("telemetry/event", payload, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Telemetry operation failed safely", error);
            return GardaNoTelemetryResult.Failed();
        }
    }

    /// <summary>
    /// Delegates straight to the processor's retry of stored submissions, with its flag set to
    /// true.
    /// </summary>
    public Task RetryQueuedAsync(CancellationToken cancellationToken = default) => _processor.RetryPendingAsync(true, cancellationToken);

    private async Task<GardaNoTelemetryResult> SendAsync(string path, IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken)
    {
        if (!Enabled) return GardaNoTelemetryResult.Disabled();
        var result = await _processor.SubmitJsonAsync(path, payload, cancellationToken).ConfigureAwait(false);
        // Sent takes priority over queued; a result that is neither becomes Failed without a
        // reason.
        return result.Sent ? GardaNoTelemetryResult.SentNow : result.Queued ? GardaNoTelemetryResult.QueuedForRetry() : GardaNoTelemetryResult.Failed();
    }
}
