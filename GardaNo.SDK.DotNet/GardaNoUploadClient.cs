/*
 * Uploads a file's bytes through the pending processor, which either sends them now or stores them
 * for retry. Byte uploads validate the name, content type and size, then read the server's JSON
 * reply for the stored id, name and upload time. Path uploads read the whole file into memory and
 * pass it to the byte path. Errors inside the try blocks are logged and returned as failed
 * results.
 */
using System.Text.Json;
using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoUploadClient
{
    private readonly GardaNoPendingProcessor _processor;

    internal GardaNoUploadClient(GardaNoPendingProcessor processor)
    {
        _processor = processor;
    }

    public async Task<GardaNoUploadResult> UploadBytesAsync(
        string fileName,
        string contentType,
        byte[] bytes,
        IReadOnlyDictionary<string, object?>? metadata = null,
        DateTimeOffset? occurredAt = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedFileName = fileName.Trim();
        var normalizedContentType = GardaNoInputValidation.NormalizeMediaType(contentType);
        // An empty byte array, a name the validator rejects, or a content type that does not
        // normalize each fail with invalid_upload before any request is made.
        if (!GardaNoInputValidation.IsValidFileName(normalizedFileName) || bytes.Length == 0 || normalizedContentType is null)
            return GardaNoUploadResult.Failed(fileName, "invalid_upload");
        try
        {
            var result = await _processor.SubmitUploadAsync(
                "uploads",
                normalizedFileName,
                normalizedContentType,
                bytes,
                metadata,
                occurredAt ?? DateTimeOffset.UtcNow,
                cancellationToken).ConfigureAwait(false);
            // A queued upload has no server reply yet, so the result carries only the normalized
            // name.
            if (result.Queued)
                return GardaNoUploadResult.QueuedForRetry(normalizedFileName);
            if (!result.Sent || result.ResponseBody is null)
                return GardaNoUploadResult.Failed(normalizedFileName);
            using var document = JsonDocument.Parse(result.ResponseBody);
            var root = document.RootElement;
            // All three fields must be present: id and fileName as non-empty strings, and
            // uploadedAtUtc as a parseable date. A reply missing any of them counts as failed even
            // though it was sent. A non-string value makes GetString throw, and the catch also
            // turns that into a failure.
            if (!root.TryGetProperty("id", out var identifier) ||
                identifier.GetString() is not { Length: > 0 } id ||
                !root.TryGetProperty("fileName", out var responseFileName) ||
                responseFileName.GetString() is not { Length: > 0 } responseName ||
                !root.TryGetProperty("uploadedAtUtc", out var uploadedAt) ||
                !DateTimeOffset.TryParse(uploadedAt.GetString(), out var parsedUploadedAt))
                return GardaNoUploadResult.Failed(normalizedFileName);
            // The time is converted to UTC, so a reply of 10:00+02:00 yields 08:00+00:00.
            return new GardaNoUploadResult(id, responseName, parsedUploadedAt.ToUniversalTime(), true, false);
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Upload failed safely", error);
            return GardaNoUploadResult.Failed(fileName);
        }
    }

    public async Task<GardaNoUploadResult> UploadFileAsync(
        string path,
        string contentType,
        string? fileName = null,
        IReadOnlyDictionary<string, object?>? metadata = null,
        DateTimeOffset? occurredAt = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var normalizedPath = path.Trim();
            if (normalizedPath.Length == 0)
                return GardaNoUploadResult.Failed(fileName ?? string.Empty, "path_required");
            var bytes = await File.ReadAllBytesAsync(normalizedPath, cancellationToken).ConfigureAwait(false);
            return await UploadBytesAsync(
                fileName ?? Path.GetFileName(normalizedPath),
                contentType,
                bytes,
                metadata,
                occurredAt,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Path upload failed safely", error);
            return GardaNoUploadResult.Failed(fileName ?? string.Empty);
        }
    }
}
