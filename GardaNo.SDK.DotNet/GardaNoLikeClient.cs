using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoLikeClient
{
    private readonly GardaNoCore _core;
    private readonly GardaNoPendingProcessor _processor;

    internal GardaNoLikeClient(GardaNoCore core, GardaNoPendingProcessor processor)
    {
        _core = core;
        _processor = processor;
    }

    public async Task<GardaNoLikeResult> SendAsync(bool liked, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_core.Available) return GardaNoLikeResult.Failed();
            var payload = GardaNoPayloads.Base(_core);
            payload["liked"] = liked;
            var result = await _processor.SubmitJsonAsync("likes", payload, cancellationToken).ConfigureAwait(false);
            return result.Sent ? GardaNoLikeResult.SentNow : result.Queued ? GardaNoLikeResult.QueuedForRetry() : GardaNoLikeResult.Failed();
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Like failed safely", error);
            return GardaNoLikeResult.Failed();
        }
    }
}
