namespace GardaNo.SDK.DotNet.Internal;

internal sealed record GardaNoSubmission(bool Sent, bool Queued, byte[]? ResponseBody = null);
