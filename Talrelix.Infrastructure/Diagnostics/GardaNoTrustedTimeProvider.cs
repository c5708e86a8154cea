/*
 * Supplies a UTC time taken from the GardaNo service, cached and advanced with the monotonic
 * Stopwatch clock. A server reading counts as fresh for 15 minutes. After any request, no new
 * request is made for 5 minutes, which throttles retries after failures. When no request is made
 * or one fails, the last reading plus elapsed time is returned, or null if there has never been a
 * reading. Calls are serialized by a semaphore.
 */
using GardaNo.SDK.DotNet;
using Talrelix.Core.Abstractions;
using System.Diagnostics;

namespace Talrelix.Infrastructure.Diagnostics;

internal sealed class GardaNoTrustedTimeProvider : ITrustedTimeProvider, IDisposable
{
    private static readonly TimeSpan MaximumRequestTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan FailedAttemptInterval = TimeSpan.FromMinutes(5);

    private readonly GardaNoClient _client;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset? _cachedUtc;
    private long _cachedTimestamp;
    private long _lastAttemptTimestamp;
    private bool _hasAttempted;

    public GardaNoTrustedTimeProvider(GardaNoClient client)
    {
        _client = client;
    }

    public async Task<DateTimeOffset?> GetUtcNowAsync(CancellationToken cancellationToken = default)
    {
        if (!_client.Telemetry.Enabled)
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = Stopwatch.GetTimestamp();
            // Estimates from the cache, e.g. a reading of 12:00:00 taken 3 minutes ago yields
            // 12:03:00.
            if (_cachedUtc is not null && Stopwatch.GetElapsedTime(_cachedTimestamp, now) < RefreshInterval)
            {
                return EstimateCachedUtc(now);
            }
            if (_hasAttempted
                && Stopwatch.GetElapsedTime(_lastAttemptTimestamp, now) < FailedAttemptInterval)
            {
                return EstimateCachedUtc(now);
            }

            _hasAttempted = true;
            // The attempt time is recorded before the request, so a failure also starts the
            // 5-minute wait.
            _lastAttemptTimestamp = now;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source ends the request after 2 seconds while still honoring the
                // caller's token.
                timeout.CancelAfter(MaximumRequestTimeout);
                var result = await _client.GetUtcNowAsync(timeout.Token).ConfigureAwait(false);
                _cachedUtc = result.UtcNow;
                // The timestamp is taken after the response arrives, so the request's round trip
                // is not added to later estimates.
                _cachedTimestamp = Stopwatch.GetTimestamp();
                return _cachedUtc;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                Trace.TraceInformation("GardaNo time lookup timed out.");
                return EstimateCachedUtc(Stopwatch.GetTimestamp());
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Trace.TraceInformation("GardaNo time lookup is unavailable: {0}", exception.Message);
                return EstimateCachedUtc(Stopwatch.GetTimestamp());
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();

    private DateTimeOffset? EstimateCachedUtc(long currentTimestamp)
    {
        return _cachedUtc is null
            ? null
            : _cachedUtc.Value + Stopwatch.GetElapsedTime(_cachedTimestamp, currentTimestamp);
    }
}
