using System.Text.Json;
using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoClient : IAsyncDisposable
{
    private readonly GardaNoCore _core;
    private readonly GardaNoPendingProcessor _processor;

    private GardaNoClient(GardaNoCore core, GardaNoPendingProcessor processor)
    {
        _core = core;
        _processor = processor;
        Telemetry = new GardaNoTelemetryClient(core, processor);
        Crashes = new GardaNoCrashClient(core, processor);
        Feedback = new GardaNoFeedbackClient(core, processor);
        Like = new GardaNoLikeClient(core, processor);
        Surveys = new GardaNoSurveyClient(core, processor);
        Uploads = new GardaNoUploadClient(processor);
        Logs = new GardaNoLogClient(Telemetry);
    }

    public GardaNoTelemetryClient Telemetry { get; }
    public GardaNoCrashClient Crashes { get; }
    public GardaNoFeedbackClient Feedback { get; }
    public GardaNoLikeClient Like { get; }
    public GardaNoSurveyClient Surveys { get; }
    public GardaNoUploadClient Uploads { get; }
    public GardaNoLogClient Logs { get; }

    internal GardaNoCore Core => _core;
    internal GardaNoPendingProcessor Processor => _processor;

    public static GardaNoClient Initialize(GardaNoOptions options, HttpClient? httpClient = null)
    {
        var core = new GardaNoCore(options, httpClient);
        var processor = new GardaNoPendingProcessor(core);
        processor.Start();
        return new GardaNoClient(core, processor);
    }

    public Task RetryPendingAsync(CancellationToken cancellationToken = default) => _processor.RetryPendingAsync(true, cancellationToken);

    public async Task<GardaNoUtcTime> GetUtcNowAsync(CancellationToken cancellationToken = default)
    {
        if (!_core.Available) throw new InvalidOperationException("GardaNo is not configured.");
        using var request = _core.CreateRequest(HttpMethod.Get, _core.Route("time"));
        var body = await _core.SendAsync(request, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);
        return new GardaNoUtcTime(document.RootElement.GetProperty("utcNow").GetDateTimeOffset().ToUniversalTime());
    }

    public ValueTask DisposeAsync() => _processor.DisposeAsync();
}
