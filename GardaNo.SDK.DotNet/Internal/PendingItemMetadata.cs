/*
 * Converts between a PendingItem and a serializable record of all its fields except the body.
 * FromItem copies the fields and stores the item type as a lowercase name. ToItem validates the
 * record, joins it with a body passed in separately, and throws InvalidDataException if the record
 * is invalid.
 */
namespace GardaNo.SDK.DotNet.Internal;

internal sealed class PendingItemMetadata
{
    /// <summary>
    /// ToItem accepts only version 1 and rejects records with any other value.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public int AttemptCount { get; set; }
    public DateTimeOffset NextAttemptAtUtc { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public System.Text.Json.JsonElement? Metadata { get; set; }
    public string? OccurredAt { get; set; }

    /// <summary>
    /// Type is lowercased here, so Upload becomes "upload". ToItem parses it case-insensitively, so
    /// the round trip still works.
    /// </summary>
    internal static PendingItemMetadata FromItem(PendingItem item) =>
        new()
        {
            Id = item.Id,
            Type = item.Type.ToString().ToLowerInvariant(),
            Path = item.Path,
            CreatedAtUtc = item.CreatedAtUtc,
            AttemptCount = item.AttemptCount,
            NextAttemptAtUtc = item.NextAttemptAtUtc,
            FileName = item.FileName,
            ContentType = item.ContentType,
            Metadata = item.Metadata,
            OccurredAt = item.OccurredAt
        };

    internal PendingItem ToItem(byte[] body)
    {
        // The default empty Id and Path fail this check, as do whitespace-only values, unknown
        // type names and any version other than 1.
        if (Version != 1 || !Enum.TryParse<PendingItemType>(Type, true, out var itemType) || string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Path))
            throw new InvalidDataException("Invalid pending item metadata.");

        // Both timestamps are converted to UTC, so a stored non-zero offset becomes the same
        // instant at offset zero.
        return new PendingItem(
            Id,
            itemType,
            Path,
            CreatedAtUtc.ToUniversalTime(),
            AttemptCount,
            NextAttemptAtUtc.ToUniversalTime(),
            body,
            FileName,
            ContentType,
            Metadata,
            OccurredAt);
    }
}
