/*
 * Tests feedback sending through GardaNoDiagnosticsService over a real GardaNoClient aimed at a
 * local HTTP server. The server answers every request with status 200 and a small JSON body
 * carrying an id, and records each request for inspection. Validation cases check that refused
 * feedback never reaches the server; valid cases check the category and the trimmed fields in the
 * posted body.
 */
using GardaNo.SDK.DotNet;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Infrastructure.Diagnostics;

namespace Talrelix.Infrastructure.Tests;

public sealed class FeedbackTests : IAsyncDisposable
{
    private readonly TemporaryAppPaths storage = new();
    /// <summary>
    /// Every request gets status 200 and the same JSON body, whatever its path.
    /// </summary>
    private readonly LocalHttpServer server = new(_ => (200, "{\"id\":\"feedback-1\"}"));
    private readonly GardaNoClient client;

    public FeedbackTests()
    {
        var options = new GardaNoOptions { BaseUrl = server.BaseAddress, AppKey = "rewrite", PublicApiKey = "test-key" };
        // Keeps the client's local storage inside the temporary directory, which is removed on
        // dispose.
        options.Settings.StorageDirectory = storage.SettingsDirectory;
        // The retry loop could take the just-queued feedback first and leave the test's own attempt "queued".
        options.Settings.RetryEnabled = false;
        client = GardaNoClient.Initialize(options);
    }

    public async ValueTask DisposeAsync()
    {
        await client.DisposeAsync();
        server.Dispose();
        storage.Dispose();
    }

    [Theory]
    [InlineData(" ", "The button does nothing.")]
    [InlineData("Broken button", "")]
    public async Task FeedbackWithoutSubjectOrMessageIsRefused(string title, string message)
    {
        using var diagnostics = new GardaNoDiagnosticsService(client);

        // A title of only whitespace or an empty message is refused before anything is sent.
        var result = await diagnostics.SendFeedbackAsync(new FeedbackRequest(FeedbackCategory.Bug, title, message));

        Assert.False(result.IsAccepted);
        Assert.Equal(AppLocalizer.Get("Diagnostics_SubjectAndMessageRequired"), result.ErrorMessage);
        // Nothing was sent to the server.
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData(FeedbackCategory.Bug, "\"Bug\"")]
    [InlineData(FeedbackCategory.Suggestion, "\"Suggestion\"")]
    public async Task ValidFeedbackIsPostedWithItsCategory(FeedbackCategory category, string expectedType)
    {
        using var diagnostics = new GardaNoDiagnosticsService(client);

        var result = await diagnostics.SendFeedbackAsync(
            new FeedbackRequest(category, "  Dark mode  ", "Please add it.", " me@example.com "));

        Assert.True(result.Sent);
        // Only requests whose path ends in /feedback count, and exactly one must match; other
        // requests the client makes are ignored.
        var request = Assert.Single(server.Requests, item => item.Path.EndsWith("/feedback", StringComparison.Ordinal));
        Assert.Equal("POST", request.Method);
        Assert.Contains(expectedType, request.Body);
        Assert.Contains("\"Dark mode\"", request.Body);
        Assert.Contains("\"me@example.com\"", request.Body);
    }
}
