/*
 * Log severity levels, which JSON serialization writes and reads as names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace GardaNo.SDK.DotNet;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GardaNoLogLevel
{
    Info,
    Warning,
    Error
}
