// Stands in for the GardaNo diagnostics hub: accepts what the GardaNo SDK posts (telemetry, crash reports, feedback,
// likes, survey responses, uploads), writes each item to the console and answers the shapes the SDK reads.
using System.Text.Json;

namespace Talrelix.StandInServer;

internal static class GardaNoRoutes
{
    private const string ApiKeyHeader = "X-GardaNo-Api-Key";

    private static readonly string[] JsonItemRoutes =
    [
        "telemetry/install", "telemetry/session/start", "telemetry/session/end", "telemetry/event",
        "crashes", "likes", "survey-responses",
    ];

    public static void MapGardaNo(this WebApplication app)
    {
        var hub = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            string.IsNullOrWhiteSpace(context.HttpContext.Request.Headers[ApiKeyHeader])
                ? Results.Problem("Missing GardaNo API key.", statusCode: StatusCodes.Status401Unauthorized)
                : await next(context));

        hub.MapGet("/time", () => Results.Json(new { utcNow = DateTimeOffset.UtcNow }));

        foreach (var route in JsonItemRoutes)
        {
            hub.MapPost($"/apps/{{appKey}}/{route}", async (string appKey, HttpRequest request) =>
            {
                if (await ReadJsonAsync(request) is not { } item) return Results.BadRequest();
                app.Logger.LogInformation("GardaNo {AppKey} {Route}: {Item}", appKey, route, item);
                return Results.Accepted();
            });
        }

        hub.MapPost("/apps/{appKey}/feedback", async (string appKey, HttpRequest request) =>
        {
            if (await ReadJsonAsync(request) is not { } item) return Results.BadRequest();
            var id = Guid.NewGuid().ToString("N");
            app.Logger.LogInformation("GardaNo {AppKey} feedback {Id}: {Item}", appKey, id, item);
            return Results.Json(new { id, createdAtUtc = DateTimeOffset.UtcNow });
        });

        hub.MapPost("/apps/{appKey}/uploads", async (string appKey, HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest();
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { Length: > 0 } file) return Results.BadRequest();
            var id = Guid.NewGuid().ToString("N");
            app.Logger.LogInformation(
                "GardaNo {AppKey} upload {Id}: {FileName} ({ContentType}, {Length} bytes) {Fields}",
                appKey, id, file.FileName, file.ContentType, file.Length,
                string.Join(", ", form.Select(field => $"{field.Key}={field.Value}")));
            return Results.Json(new { id, fileName = file.FileName, uploadedAtUtc = DateTimeOffset.UtcNow });
        }).DisableAntiforgery();
    }

    private static async Task<string?> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.GetRawText() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
