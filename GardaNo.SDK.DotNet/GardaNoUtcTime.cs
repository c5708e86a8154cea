/*
 * Wraps a single UTC timestamp as an immutable value record.
 */
namespace GardaNo.SDK.DotNet;

public sealed record GardaNoUtcTime(DateTimeOffset UtcNow);
