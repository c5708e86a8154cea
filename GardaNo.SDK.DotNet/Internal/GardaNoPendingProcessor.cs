/*
 * Turns JSON payloads and file uploads into pending items, stores each one before any send, then
 * POSTs it and drops it from the store on success. Items that fail stay stored with a retry count
 * and a next-attempt time. A background loop started by Start retries due items on a fixed timer.
 * _processing lets only one retry cycle run at a time. _activeItemIds stops the same item from
 * being sent twice at once when a fresh submission and the retry loop overlap. DisposeAsync sets
 * _closed, which blocks new submissions and retry cycles, and then stops the loop.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GardaNo.SDK.DotNet.Internal;

internal sealed class GardaNoPendingProcessor(GardaNoCore core) : IAsyncDisposable
{
    private Task? _retryTask;
    private int _processing;
    private int _closed;
    private readonly ConcurrentDictionary<string, byte> _activeItemIds = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _retryCancellation = new();

    internal void Start()
    {
        // Does nothing when retries are turned off, after disposal, or when the loop is already
        // running, so calling it again is harmless.
        if (!core.Settings.RetryEnabled || Volatile.Read(ref _closed) != 0 || _retryTask != null) return;
        _retryTask = Task.Run(RetryLoopAsync);
    }

    internal async Task<GardaNoSubmission> SubmitJsonAsync(string path, IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken = default)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The payload is copied so the caller's dictionary is never changed, and sdkName and
            // sdkVersion overwrite any keys of the same name the caller supplied.
            var values = new Dictionary<string, object?>(payload, StringComparer.Ordinal) { ["sdkName"] = "dotnet", ["sdkVersion"] = GardaNoVersion.Current };
            var item = new PendingItem(CreateId(), PendingItemType.Json, path, now, 0, now, GardaNoJson.Serialize(values));
            return await PersistAndSendAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            GardaNoPlatformDefaults.Log("Failed to build a JSON payload safely", exception);
            // A result of (false, false) means nothing was stored, so the item will never be
            // retried.
            return new(false, false);
        }
    }

    internal async Task<GardaNoSubmission> SubmitUploadAsync(
        string path,
        string fileName,
        string contentType,
        byte[] bytes,
        IReadOnlyDictionary<string, object?>? metadata,
        DateTimeOffset occurredAt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            JsonElement? metadataElement = metadata == null ? null : JsonSerializer.SerializeToElement(metadata, GardaNoJson.Options);
            // The occurrence time is converted to UTC and kept as round-trip "O" text, so a retry
            // sends the same timestamp as the first attempt.
            var item = new PendingItem(CreateId(), PendingItemType.Upload, path, now, 0, now, bytes, fileName, contentType, metadataElement, occurredAt.ToUniversalTime().ToString("O"));
            return await PersistAndSendAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            GardaNoPlatformDefaults.Log("Failed to build an upload safely", exception);
            return new(false, false);
        }
    }

    internal async Task RetryPendingAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        // If a cycle is already running, an overlapping call returns at once and does not wait for
        // that cycle to finish.
        if (Volatile.Read(ref _closed) != 0 || Interlocked.CompareExchange(ref _processing, 1, 0) != 0) return;
        try
        {
            // Cleanup runs before the read so that items the store discards are not attempted in
            // this cycle.
            await core.PendingStore.CleanupAsync(cancellationToken).ConfigureAwait(false);
            var items = await core.PendingStore.ReadAllAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            foreach (var item in items)
            {
                // Unless force is set, items whose backoff has not yet expired are skipped; force
                // attempts every stored item.
                if (!force && item.NextAttemptAtUtc > now) continue;
                await AttemptAsync(item, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            GardaNoPlatformDefaults.Log("Pending retry cycle failed safely", exception);
        }
        finally
        {
            // The flag is reset even when cancellation escapes, so a later cycle can run.
            Volatile.Write(ref _processing, 0);
        }
    }

    internal async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try { await core.PendingStore.ClearAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            GardaNoPlatformDefaults.Log("Failed to clear pending storage safely", exception);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal run once; any later call returns without touching the disposed
        // token source.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _retryCancellation.Cancel();
        if (_retryTask != null)
        {
            // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which ends
            // the loop; that exception is expected here and is swallowed.
            try { await _retryTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _retryCancellation.Dispose();
    }

    private async Task RetryLoopAsync()
    {
        // The loop runs one cycle immediately, then one per RetryInterval tick.
        await RetryPendingAsync(cancellationToken: _retryCancellation.Token).ConfigureAwait(false);
        using var timer = new PeriodicTimer(core.Settings.RetryInterval);
        while (await timer.WaitForNextTickAsync(_retryCancellation.Token).ConfigureAwait(false))
            await RetryPendingAsync(cancellationToken: _retryCancellation.Token).ConfigureAwait(false);
    }

    private async Task<GardaNoSubmission> PersistAndSendAsync(PendingItem item, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _closed) != 0 || !core.Available) return new(false, false);
        // Items larger than the whole storage budget are rejected before they are stored, because
        // they could never be kept.
        if (item.Body.Length > core.Settings.MaxPendingStorageBytes)
        {
            GardaNoPlatformDefaults.Log("Outbound item exceeds the pending storage limit");
            return new(false, false);
        }

        try
        {
            await core.PendingStore.AddAsync(item, cancellationToken).ConfigureAwait(false);
            var pending = await core.PendingStore.ReadAllAsync(cancellationToken).ConfigureAwait(false);
            // The store is read back because it may have evicted the new item to stay within its
            // limits. A missing item is reported as not retained, not as queued.
            if (!pending.Any(entry => entry.Id == item.Id))
            {
                GardaNoPlatformDefaults.Log("Outbound item could not be retained within cache limits");
                return new(false, false);
            }
        }
        catch (Exception exception)
        {
            GardaNoPlatformDefaults.Log("Failed to persist an outbound item safely", exception);
            return new(false, false);
        }

        return await AttemptAsync(item, cancellationToken).ConfigureAwait(false);
    }

    private async Task<GardaNoSubmission> AttemptAsync(PendingItem item, CancellationToken cancellationToken)
    {
        // If the item is already being sent by another call, this call reports it as still queued
        // and does not send it again.
        if (!_activeItemIds.TryAdd(item.Id, 0)) return new(false, true);
        try
        {
            var responseBody = await SendAsync(item, cancellationToken).ConfigureAwait(false);
            // Removal happens only after the server accepted the item. It is called without the
            // token, so cancellation cannot stop it once the send has completed.
            await core.PendingStore.RemoveAsync(item.Id).ConfigureAwait(false);
            return new(true, false, responseBody);
        }
        catch (Exception exception)
        {
            GardaNoPlatformDefaults.Log("Outbound item remains queued for retry", exception);
            // Any failure counts as a failed attempt, cancellation included, and schedules the
            // next try with backoff.
            await RecordFailureAsync(item).ConfigureAwait(false);
            return new(false, true);
        }
        finally
        {
            _activeItemIds.TryRemove(item.Id, out _);
        }
    }

    private async Task<byte[]> SendAsync(PendingItem item, CancellationToken cancellationToken)
    {
        using var request = core.CreateRequest(HttpMethod.Post, core.AppRoute(item.Path));
        if (item.Type == PendingItemType.Json)
        {
            request.Content = new ByteArrayContent(item.Body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        else
        {
            request.Content = BuildMultipartContent(item);
        }
        return await core.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private MultipartFormDataContent BuildMultipartContent(PendingItem item)
    {
        // A random boundary keeps the separator from appearing inside the file bytes or the field
        // values.
        var form = new MultipartFormDataContent($"GardaNoBoundary-{Guid.NewGuid():N}");
        var content = new ByteArrayContent(item.Body);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(item.ContentType ?? "application/octet-stream");
        form.Add(content, "file", item.FileName ?? "file");
        // Metadata is left out when it is absent or is the JSON literal null.
        if (item.Metadata is { ValueKind: not JsonValueKind.Null } metadata)
            form.Add(new StringContent(metadata.GetRawText(), System.Text.Encoding.UTF8), "metadata");
        AddField(form, "occurredAt", item.OccurredAt);
        AddField(form, "appVersion", core.Settings.AppVersion);
        AddField(form, "appBuildNumber", core.Settings.BuildNumber);
        AddField(form, "platform", core.Settings.Platform);
        AddField(form, "osVersion", core.Settings.OperatingSystemVersion);
        AddField(form, "deviceModel", core.Settings.DeviceModel);
        AddField(form, "anonymousInstallationId", core.AnonymousInstallationId);
        AddField(form, "sdkName", "dotnet");
        AddField(form, "sdkVersion", GardaNoVersion.Current);
        return form;
    }

    private static void AddField(MultipartFormDataContent content, string name, string? value)
    {
        // Null or whitespace values are left out instead of being sent as empty parts, and the
        // other values are trimmed.
        if (!string.IsNullOrWhiteSpace(value)) content.Add(new StringContent(value.Trim(), System.Text.Encoding.UTF8), name);
    }

    private async Task RecordFailureAsync(PendingItem item)
    {
        var attempts = item.AttemptCount + 1;
        // The exponent is capped at 20 so Math.Pow stays finite. With a 30 s RetryInterval,
        // attempt 1 waits 30 s and attempt 3 waits 30 × 2² = 120 s, and no wait ever exceeds
        // MaxRetryInterval.
        var exponent = Math.Min(Math.Max(attempts - 1, 0), 20);
        var backoff = TimeSpan.FromMilliseconds(Math.Min(
            core.Settings.RetryInterval.TotalMilliseconds * Math.Pow(2, exponent),
            core.Settings.MaxRetryInterval.TotalMilliseconds));
        try { await core.PendingStore.UpdateAsync(item.WithRetry(attempts, DateTimeOffset.UtcNow + backoff)).ConfigureAwait(false); }
        catch (Exception exception)
        {
            GardaNoPlatformDefaults.Log("Failed to update retry metadata safely", exception);
        }
    }

    /// <summary>
    /// Prefixing Unix milliseconds to a GUID makes the IDs unique and marks when each one was
    /// created.
    /// </summary>
    private static string CreateId() => $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}";
}
