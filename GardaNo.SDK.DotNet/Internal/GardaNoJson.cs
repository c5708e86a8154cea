using System.Text.Json;

namespace GardaNo.SDK.DotNet.Internal;

internal static class GardaNoJson
{
    internal static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    internal static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}
