/*
 * Persists one optional value, the last important update version presented, in its own JSON file
 * inside the settings directory. Reads and writes each hold a one-slot semaphore, so they never
 * overlap within an instance. A missing, null or malformed file reads as no version. A write
 * replaces the whole file through a uniquely named temporary file that is then moved over the
 * target. Versions are trimmed in both directions, and blank ones count as absent.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Talrelix.Core.Abstractions;

namespace Talrelix.Infrastructure.Persistence;

/// <summary>
/// Stores update prompt state without mixing it into user editing preferences.
/// </summary>
public sealed class JsonAppUpdatePreferenceStore : IAppUpdatePreferenceStore, IDisposable
{
    private const string FileName = "app-update-state.json";

    /// <summary>
    /// Camel case names the JSON property lastPresentedImportantVersion. Unknown properties are
    /// ignored, so a file written under another property name reads as no version.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly SemaphoreSlim _gate;
    private readonly IAppPaths appPaths;

    public JsonAppUpdatePreferenceStore(IAppPaths appPaths)
    {
        this.appPaths = appPaths;
        _gate = new SemaphoreSlim(initialCount: 1, maxCount: 1);
    }

    public async Task<string?> GetLastPresentedImportantVersionAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            return NormalizeVersion(state.LastPresentedImportantVersion);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetLastPresentedImportantVersionAsync(
        string version,
        CancellationToken cancellationToken = default)
    {
        // Example: "  2.4.0 " is stored as "2.4.0", while "   " or null becomes null and throws
        // before the gate is taken.
        var normalizedVersion = NormalizeVersion(version)
            ?? throw new ArgumentException("The update version is required.", nameof(version));

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The file is rebuilt from this single value. Any field later added to the record
            // would be reset to null by each write unless the current state is read first.
            await WriteCoreAsync(
                new AppUpdatePreferenceState(normalizedVersion),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // After disposal the semaphore throws ObjectDisposedException, so no get or set may run
        // afterwards.
        _gate.Dispose();
    }

    private async Task<AppUpdatePreferenceState> ReadCoreAsync(CancellationToken cancellationToken)
    {
        var path = GetPath();
        if (!File.Exists(path))
        {
            return new AppUpdatePreferenceState(null);
        }

        // Only JSON and IO failures are absorbed below. UnauthorizedAccessException is not an
        // IOException and still reaches the caller.
        try
        {
            await using var stream = File.OpenRead(path);
            // A file holding the JSON literal null deserializes to null, which becomes the empty
            // state here.
            return await JsonSerializer
                .DeserializeAsync<AppUpdatePreferenceState>(stream, SerializerOptions, cancellationToken)
                .ConfigureAwait(false)
                ?? new AppUpdatePreferenceState(null);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // This preference is not precious enough to prevent startup.
            Trace.TraceWarning(
                "The application update preference is invalid and will be ignored: {0}",
                exception.Message);
            return new AppUpdatePreferenceState(null);
        }
    }

    private async Task WriteCoreAsync(
        AppUpdatePreferenceState state,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(appPaths.SettingsDirectory);
        var path = GetPath();
        // The GUID suffix gives every write its own temporary name, so FileMode.CreateNew does not
        // collide with a leftover file.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";

        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer
                    .SerializeAsync(stream, state, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The target path changes only once the temporary file is fully written and flushed.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // The temporary file is still here only when serialization, flush or move failed or
            // was cancelled. Deleting it keeps failed writes from leaving .tmp files behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private string GetPath()
    {
        return Path.Combine(appPaths.SettingsDirectory, FileName);
    }

    private static string? NormalizeVersion(string? version)
    {
        var trimmed = version?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private sealed record AppUpdatePreferenceState(string? LastPresentedImportantVersion);
}
