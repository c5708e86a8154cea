using System.Text.Json;
using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoFeedbackClient
{
    private readonly GardaNoCore _core;
    private readonly GardaNoPendingProcessor _processor;

    internal GardaNoFeedbackClient(GardaNoCore core, GardaNoPendingProcessor processor)
    {
        _core = core;
        _processor = processor;
    }

    public async Task<GardaNoFeedbackResult> SendFeedbackAsync(
        GardaNoFeedbackType type,
        string title,
        string message,
        string? contactEmail,
        string? source = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_core.Available) return GardaNoFeedbackResult.Failed();
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(message)) return GardaNoFeedbackResult.Failed("title_and_message_required");
            var payload = GardaNoPayloads.Base(_core);
            payload["type"] = type;
            payload["title"] = title.Trim();
            payload["message"] = message.Trim();
            payload["contactEmail"] = contactEmail?.Trim();
            payload["source"] = source;
            var result = await _processor.SubmitJsonAsync("feedback", payload, cancellationToken).ConfigureAwait(false);
            if (result.Queued) return GardaNoFeedbackResult.QueuedForRetry();
            if (!result.Sent) return GardaNoFeedbackResult.Failed();
            string? id = null;
            DateTimeOffset? createdAt = null;
            if (result.ResponseBody is { Length: > 0 } body)
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.TryGetProperty("id", out var identifier)) id = identifier.GetString();
                if (root.TryGetProperty("createdAtUtc", out var created) && DateTimeOffset.TryParse(created.GetString(), out var parsed))
                    createdAt = parsed.ToUniversalTime();
            }
            return new GardaNoFeedbackResult(true, false, id, createdAt);
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Feedback failed safely", error);
            return GardaNoFeedbackResult.Failed();
        }
    }
}
