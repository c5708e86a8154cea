using GardaNo.SDK.DotNet;
using System.Text.Json;

namespace GardaNo.SDK.Tests;

public sealed class GardaNoClientTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own storage
    /// folder and its own pending queue.
    /// </summary>
    private readonly string _storage = Path.Combine(Path.GetTempPath(), "gardano-tests-" + Guid.NewGuid().ToString("N"));
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose()
    {
        if (Directory.Exists(_storage)) Directory.Delete(_storage, recursive: true);
    }

    private GardaNoClient CreateClient(Uri baseUrl)
    {
        var options = new GardaNoOptions { BaseUrl = baseUrl, AppKey = "rewrite", PublicApiKey = "test-key" };
        options.Settings.StorageDirectory = _storage;
        options.Settings.RetryEnabled = false;
        options.Settings.RetryInterval = TimeSpan.FromMinutes(1);
        options.Settings.NetworkTimeout = TimeSpan.FromSeconds(10);
        return GardaNoClient.Initialize(options);
    }

    [Fact]
    public async Task CrashReportSentWhileServerIsDownSurvivesARestartAndIsDeliveredByRetryPending()
    {
        // FreePort only reserves a number; nothing listens on it yet, so the first client's report
        // cannot connect and is queued.
        var port = LocalHttpServer.FreePort();
        var baseUrl = new Uri($"http://127.0.0.1:{port}/");
        // The first client is disposed before the second is created. Both use the same _storage,
        // so the second reads the queue the first one wrote, which is what stands for a restart
        // here.
        await using (var first = CreateClient(baseUrl))
        {
            var queued = await first.Crashes.ReportAsync("System.InvalidOperationException", "boom", "at Talrelix", "unhandled_exception", null, Ct);
            Assert.Equal((false, true), (queued.Sent, queued.Queued));
        }

        // The hub now listens on the same port the first client used, so the second client reaches
        // it at the same base URL.
        using var hub = new LocalHttpServer(_ => (202, "{}"), port);
        await using var second = CreateClient(baseUrl);
        await second.RetryPendingAsync(Ct);

        var request = Assert.Single(hub.Requests);
        Assert.Equal("/v1/apps/rewrite/crashes", request.Path);
        Assert.Equal("test-key", request.Headers["X-GardaNo-Api-Key"]);
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("System.InvalidOperationException", body.RootElement.GetProperty("exceptionType").GetString());
        // After the 202 answer the delivered item must be gone from the queue, not merely marked
        // as sent.
        Assert.Empty(await second.Core.PendingStore.ReadAllAsync(Ct));
    }

    [Fact]
    public async Task FeedbackResultCarriesTheServerIdAndTime()
    {
        using var hub = new LocalHttpServer(_ => (200, """{"id":"fb-42","createdAtUtc":"2030-01-02T03:04:05Z"}"""));
        await using var client = CreateClient(hub.BaseAddress);

        // The title is passed with spaces around it, and the body is expected to hold "Title", so
        // it is trimmed before sending.
        var result = await client.Feedback.SendFeedbackAsync(GardaNoFeedbackType.Bug, " Title ", "Message", null, cancellationToken: Ct);

        Assert.True(result.Sent);
        Assert.Equal("fb-42", result.Id);
        // The "Z" suffix in the server's time maps to an offset of zero.
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), result.CreatedAtUtc);
        var request = Assert.Single(hub.Requests);
        Assert.Equal("/v1/apps/rewrite/feedback", request.Path);
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("Bug", body.RootElement.GetProperty("type").GetString());
        Assert.Equal("Title", body.RootElement.GetProperty("title").GetString());
    }

    [Fact]
    public async Task SessionEventsAndLogsCarryTheSessionIdAndEventName()
    {
        using var hub = new LocalHttpServer(_ => (202, "{}"));
        await using var client = CreateClient(hub.BaseAddress);

        Assert.True((await client.Telemetry.StartSessionAsync("session-1", cancellationToken: Ct)).Sent);
        Assert.True((await client.Logs.LogAsync(GardaNoLogLevel.Warning, "disk almost full", Ct)).Sent);

        var requests = hub.Requests.ToArray();
        // The log goes through the telemetry event route rather than a route of its own, and the
        // server records it after the session start.
        Assert.Equal(["/v1/apps/rewrite/telemetry/session/start", "/v1/apps/rewrite/telemetry/event"], requests.Select(request => request.Path));
        using var log = JsonDocument.Parse(requests[1].Body);
        Assert.Equal("session-1", log.RootElement.GetProperty("sessionId").GetString());
        Assert.Equal(GardaNoTelemetryEvents.Log, log.RootElement.GetProperty("eventName").GetString());
        Assert.Equal("Warning", log.RootElement.GetProperty("properties").GetProperty("level").GetString());
    }

    [Fact]
    public async Task UploadAndServerTimeReadTheServerAnswers()
    {
        // One handler serves both calls and picks its answer by the request path.
        using var hub = new LocalHttpServer(request => request.Path.EndsWith("/uploads", StringComparison.Ordinal)
            ? (200, """{"id":"up-7","fileName":"log.txt","uploadedAtUtc":"2030-01-02T03:04:05Z"}""")
            : (200, """{"utcNow":"2031-05-06T07:08:09Z"}"""));
        await using var client = CreateClient(hub.BaseAddress);

        // The media type is given in mixed case, and the check below expects "text/plain" in the
        // body, so the type is lowercased before it is sent.
        var upload = await client.Uploads.UploadBytesAsync("log.txt", "Text/Plain; charset=utf-8", "line"u8.ToArray(), cancellationToken: Ct);
        var time = await client.GetUtcNowAsync(Ct);

        Assert.Equal(("up-7", "log.txt", true), (upload.Id, upload.FileName, upload.Sent));
        Assert.Equal(new DateTimeOffset(2031, 5, 6, 7, 8, 9, TimeSpan.Zero), time.UtcNow);
        Assert.Equal(["/v1/apps/rewrite/uploads", "/v1/time"], hub.Requests.Select(request => request.Path));
        Assert.Contains("text/plain", hub.Requests.First().Body, StringComparison.Ordinal);
    }

    [Theory]
    [InlineData("survey-unknown-option")]
    [InlineData("survey-single-option")]
    [InlineData("survey-duplicate-keys")]
    [InlineData("upload-path-in-name")]
    [InlineData("upload-empty")]
    [InlineData("upload-bad-media-type")]
    public async Task InvalidSurveyOrUploadIsRefusedWithoutARequest(string input)
    {
        using var hub = new LocalHttpServer(_ => (202, "{}"));
        await using var client = CreateClient(hub.BaseAddress);
        // Two options with distinct keys are the valid base. Each case breaks one rule: an answer
        // that is not among the keys, a single option, a repeated "yes" key, a path in the file
        // name, no bytes, or a malformed media type.
        GardaNoSurveyOption[] options = [new("yes", "Yes"), new("no", "No")];

        (bool Sent, bool Queued, string? Error) result = input switch
        {
            "survey-unknown-option" => Survey(await client.Surveys.SendResponseAsync("nps", "Like it?", options, "maybe", Ct)),
            "survey-single-option" => Survey(await client.Surveys.SendResponseAsync("nps", "Like it?", options[..1], "yes", Ct)),
            "survey-duplicate-keys" => Survey(await client.Surveys.SendResponseAsync("nps", "Like it?", [options[0], new("yes", "Sure")], "yes", Ct)),
            "upload-path-in-name" => Upload(await client.Uploads.UploadBytesAsync("../log.txt", "text/plain", [1], cancellationToken: Ct)),
            "upload-empty" => Upload(await client.Uploads.UploadBytesAsync("log.txt", "text/plain", [], cancellationToken: Ct)),
            _ => Upload(await client.Uploads.UploadBytesAsync("log.txt", "not a type", [1], cancellationToken: Ct)),
        };

        // A refusal sets Error, sends nothing and queues nothing, so the input is checked before
        // any network or storage step.
        Assert.False(result.Sent);
        Assert.False(result.Queued);
        Assert.NotNull(result.Error);
        Assert.Empty(hub.Requests);
        Assert.Empty(await client.Core.PendingStore.ReadAllAsync(Ct));

        static (bool, bool, string?) Survey(GardaNoSurveyResult r) => (r.Sent, r.Queued, r.Error);
        static (bool, bool, string?) Upload(GardaNoUploadResult r) => (r.Sent, r.Queued, r.Error);
    }

    [Fact]
    public async Task NonSuccessAnswerKeepsTheItemQueuedWithBackOff()
    {
        using var hub = new LocalHttpServer(_ => (503, "{}"));
        await using var client = CreateClient(hub.BaseAddress);

        // The send makes one attempt and queues the item. The retry pass that follows must not
        // send again, because Assert.Single on the requests below allows only that first call.
        var result = await client.Like.SendAsync(true, Ct);
        await client.Processor.RetryPendingAsync(cancellationToken: Ct);

        Assert.Equal((false, true), (result.Sent, result.Queued));
        var item = Assert.Single(await client.Core.PendingStore.ReadAllAsync(Ct));
        Assert.Equal(1, item.AttemptCount);
        // The check only asks for more than 30 seconds, which stays below the one-minute
        // RetryInterval that CreateClient sets.
        Assert.True(item.NextAttemptAtUtc > DateTimeOffset.UtcNow.AddSeconds(30));
        Assert.Single(hub.Requests);
    }

    [Fact]
    public async Task IncompleteOptionsLeaveTheClientUnavailableInsteadOfThrowing()
    {
        // These options have no PublicApiKey and no storage folder. The feature calls then report
        // failure instead of throwing, while GetUtcNowAsync throws InvalidOperationException.
        await using var client = GardaNoClient.Initialize(new GardaNoOptions { BaseUrl = new Uri("http://127.0.0.1:1/"), AppKey = "rewrite" });

        Assert.False(client.Telemetry.Enabled);
        Assert.False((await client.Feedback.SendFeedbackAsync(GardaNoFeedbackType.Suggestion, "t", "m", null, cancellationToken: Ct)).Sent);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetUtcNowAsync(Ct));
    }
}
