/*
 * Keeps a DiagnosticState in one JSON file in the app's settings directory. Both public operations
 * take the same one-slot semaphore, so a read never sees a half-applied update and two
 * read-modify-write updates cannot interleave. UpdateAsync loads the current state, runs the
 * caller's change, then writes the whole object to a temporary file that is moved over the target.
 * A missing file, a JSON null or an unreadable file yields a default state instead of an error.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Talrelix.Core.Abstractions;

namespace Talrelix.Infrastructure.Diagnostics;

/// <summary>
/// Stores rating prompt state next to the user settings, so the local reset removes it too.
/// </summary>
internal sealed class JsonDiagnosticStateStore : IDisposable
{
    private const string FileName = "diagnostic-state.json";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// The private core methods assume their caller already holds this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IAppPaths _appPaths;

    public JsonDiagnosticStateStore(IAppPaths appPaths)
    {
        _appPaths = appPaths;
    }

    public async Task<DiagnosticState> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The delegate runs while the gate is held, so calling ReadAsync or UpdateAsync from inside it
    /// would wait forever on the non-reentrant semaphore.
    /// </summary>
    public async Task UpdateAsync(
        Action<DiagnosticState> update,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            // If the delegate throws, nothing is written and the file keeps its previous contents;
            // the gate is still released.
            update(state);
            await WriteCoreAsync(state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// After disposal, ReadAsync and UpdateAsync throw ObjectDisposedException when they wait on
    /// the semaphore.
    /// </summary>
    public void Dispose()
    {
        _gate.Dispose();
    }

    private async Task<DiagnosticState> ReadCoreAsync(CancellationToken cancellationToken)
    {
        var path = GetPath();
        // Reading never creates the file; only a successful UpdateAsync does.
        if (!File.Exists(path))
        {
            return new DiagnosticState();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            // A file holding the JSON literal null deserializes to null, which falls back to a
            // default state here.
            return await JsonSerializer
                .DeserializeAsync<DiagnosticState>(stream, SerializerOptions, cancellationToken)
                .ConfigureAwait(false)
                ?? new DiagnosticState();
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // Rating prompt state is not precious enough to prevent startup.
            Trace.TraceWarning(
                "The diagnostic state is invalid and will be ignored: {0}",
                exception.Message);
            return new DiagnosticState();
        }
    }

    private async Task WriteCoreAsync(DiagnosticState state, CancellationToken cancellationToken)
    {
        // Needed because reads never create the folder; it does nothing when the folder already
        // exists.
        Directory.CreateDirectory(_appPaths.SettingsDirectory);
        var path = GetPath();
        // A fresh GUID per write lets FileMode.CreateNew succeed even if an earlier temporary file
        // was left behind.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";

        try
        {
            // WriteThrough and the explicit flush get the bytes to disk before the move makes them
            // the live file.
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

            // Because the JSON is complete before this move, a write that fails partway leaves the
            // previous file in place, not a truncated one.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this deletes only
            // when serialization or the move failed; the exception still reaches the caller.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private string GetPath()
    {
        return Path.Combine(_appPaths.SettingsDirectory, FileName);
    }
}
