using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoCrashClient
{
    private readonly GardaNoCore _core;
    private readonly GardaNoPendingProcessor _processor;

    internal GardaNoCrashClient(GardaNoCore core, GardaNoPendingProcessor processor)
    {
        _core = core;
        _processor = processor;
    }

    public async Task<GardaNoCrashResult> ReportAsync(
        string exceptionType,
        string message,
        string? stackTrace,
        string? source,
        IReadOnlyDictionary<string, object?>? metadata,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_core.Available) return GardaNoCrashResult.Failed();
            if (string.IsNullOrWhiteSpace(exceptionType)) return GardaNoCrashResult.Failed("exception_type_required");
            var payload = GardaNoPayloads.Base(_core);
            payload["exceptionType"] = exceptionType.Trim();
            payload["message"] = message;
            payload["stackTrace"] = stackTrace;
            payload["source"] = source;
            payload["metadata"] = metadata;
            var result = await _processor.SubmitJsonAsync("crashes", payload, cancellationToken).ConfigureAwait(false);
            return result.Sent ? GardaNoCrashResult.SentNow : result.Queued ? GardaNoCrashResult.QueuedForRetry() : GardaNoCrashResult.Failed();
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Crash report failed safely", error);
            return GardaNoCrashResult.Failed();
        }
    }
}
