using System.Collections.Concurrent;
using System.Text.Json;

namespace GardaNo.SDK.DotNet.Internal;

/// <summary>Pending queue on disk: each item is a metadata file and a body file, so queued reports outlive a crash.</summary>
internal sealed class FilePendingStore : IPendingStore
{
    private const string MetadataExtension = ".json";
    private const string BodyExtension = ".bin";
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _directory;
    private readonly GardaNoSettings _settings;
    private readonly SemaphoreSlim _gate;

    internal FilePendingStore(string directory, GardaNoSettings settings)
    {
        _directory = Path.GetFullPath(directory);
        _settings = settings;
        _gate = Gates.GetOrAdd(_directory, _ => new SemaphoreSlim(1, 1));
        Directory.CreateDirectory(_directory);
    }

    public async Task AddAsync(PendingItem item, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_directory);
            await WriteAtomicAsync(FilePath(item.Id, BodyExtension), item.Body, cancellationToken).ConfigureAwait(false);
            await WriteMetadataAsync(item, cancellationToken).ConfigureAwait(false);
            await CleanupUnsafeAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<PendingItem>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ReadAllUnsafeAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task UpdateAsync(PendingItem item, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { if (File.Exists(FilePath(item.Id, MetadataExtension))) await WriteMetadataAsync(item, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { Delete(id); }
        finally { _gate.Release(); }
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await CleanupUnsafeAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_directory)) return;
            foreach (var file in Directory.EnumerateFiles(_directory)) File.Delete(file);
        }
        finally { _gate.Release(); }
    }

    private async Task<PendingItem[]> ReadAllUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_directory)) return [];
        var items = new List<PendingItem>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*" + MetadataExtension))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            try
            {
                var metadata = JsonSerializer.Deserialize<PendingItemMetadata>(
                    await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false), GardaNoJson.Options);
                if (metadata is null || metadata.Id != id) throw new InvalidDataException("Pending item metadata does not match its file.");
                var body = await File.ReadAllBytesAsync(FilePath(id, BodyExtension), cancellationToken).ConfigureAwait(false);
                items.Add(metadata.ToItem(body));
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
            {
                GardaNoPlatformDefaults.Log("Dropping an unreadable pending item", exception);
                Delete(id);
            }
        }
        return items.OrderBy(item => item.CreatedAtUtc).ToArray();
    }

    private async Task CleanupUnsafeAsync(CancellationToken cancellationToken)
    {
        var ordered = await ReadAllUnsafeAsync(cancellationToken).ConfigureAwait(false);
        var cutoff = DateTimeOffset.UtcNow - _settings.MaxPendingItemAge;
        var size = ordered.Sum(item => (long)item.Body.Length);
        foreach (var item in ordered)
        {
            if (item.CreatedAtUtc >= cutoff && size <= _settings.MaxPendingStorageBytes) continue;
            Delete(item.Id);
            size -= item.Body.Length;
        }
        foreach (var bodyPath in Directory.EnumerateFiles(_directory, "*" + BodyExtension))
            if (!File.Exists(Path.ChangeExtension(bodyPath, MetadataExtension))) File.Delete(bodyPath);
    }

    private Task WriteMetadataAsync(PendingItem item, CancellationToken cancellationToken) =>
        WriteAtomicAsync(FilePath(item.Id, MetadataExtension), GardaNoJson.Serialize(PendingItemMetadata.FromItem(item)), cancellationToken);

    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    private void Delete(string id)
    {
        File.Delete(FilePath(id, MetadataExtension));
        File.Delete(FilePath(id, BodyExtension));
    }

    private string FilePath(string id, string extension) => Path.Combine(_directory, Path.GetFileName(id) + extension);
}
