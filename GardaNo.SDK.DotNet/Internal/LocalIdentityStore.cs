/*
 * Returns a persistent anonymous installation ID, read from identity.json under the given root or
 * created there as a new GUID when that file is absent, empty or not valid JSON.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace GardaNo.SDK.DotNet.Internal;

internal static class LocalIdentityStore
{
    /// <summary>
    /// There is one lock per directory, compared case-insensitively, so callers in the same process
    /// cannot create two different IDs at once. The lock does not protect against other processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);

    internal static string GetOrCreate(string root)
    {
        var directory = Path.GetFullPath(root);
        var gate = Gates.GetOrAdd(directory, _ => new object());
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "identity.json");
            if (File.Exists(file))
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllBytes(file));
                    // A missing, non-matching or empty property falls through and a new ID is
                    // created.
                    if (document.RootElement.TryGetProperty("anonymousInstallationId", out var existing)
                        && existing.GetString() is { Length: > 0 } value) return value;
                }
                catch (JsonException exception)
                {
                    GardaNoPlatformDefaults.Log("Replacing corrupted anonymous identity", exception);
                }
            }

            var created = Guid.NewGuid().ToString("D");
            var temporary = file + ".tmp";
            // The new ID is written to a temporary file first and then moved over identity.json.
            // Because the file is replaced in one step, a reader never sees a half-written file.
            File.WriteAllBytes(temporary, GardaNoJson.Serialize(new { anonymousInstallationId = created }));
            File.Move(temporary, file, overwrite: true);
            return created;
        }
    }
}
