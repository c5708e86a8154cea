namespace GardaNo.SDK.DotNet;

public sealed class GardaNoLogClient
{
    private readonly GardaNoTelemetryClient _telemetry;

    internal GardaNoLogClient(GardaNoTelemetryClient telemetry)
    {
        _telemetry = telemetry;
    }

    public Task<GardaNoTelemetryResult> LogAsync(GardaNoLogLevel level, string message, CancellationToken cancellationToken = default) =>
        _telemetry.TrackAsync(
            GardaNoTelemetryEvents.Log,
            new Dictionary<string, object?> { ["level"] = level, ["message"] = message },
            cancellationToken: cancellationToken);
}
