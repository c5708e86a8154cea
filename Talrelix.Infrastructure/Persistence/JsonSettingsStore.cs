/*
 * Keeps RewriteSettings in settings.json under the settings directory. Load, save and reset each
 * do their file work under one shared semaphore. Every object written or returned passes
 * RewriteSettingsValidator. Loading a missing file writes and returns validated defaults, while a
 * file that fails to parse or validate raises SettingsCorruptedException and is left on disk.
 * Writes go to a temporary file that is moved over settings.json. After a successful save or
 * reset, the lock is released and SettingsChanged subscribers receive the written settings.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Core.Validation;

namespace Talrelix.Infrastructure.Persistence;

/// <summary>
/// Stores settings as a user-scoped JSON file and serializes all file access.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore, IDisposable
{
    private const string SettingsFileName = "settings.json";

    /// <summary>
    /// Enums are stored as camel-case strings. A stored name that no longer matches a member fails
    /// deserialization and is reported as corrupted settings.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };

    private readonly IAppPaths _appPaths;
    /// <summary>
    /// SemaphoreSlim is not re-entrant, so code holding this gate must not call LoadAsync,
    /// SaveAsync or ResetAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ISettingsDefaults _settingsDefaults;

    public event EventHandler<RewriteSettings>? SettingsChanged;

    public JsonSettingsStore(IAppPaths appPaths, ISettingsDefaults settingsDefaults)
    {
        _appPaths = appPaths;
        _settingsDefaults = settingsDefaults;
    }

    public async Task<RewriteSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_appPaths.SettingsDirectory);

            var settingsPath = GetSettingsPath();

            // First run writes the defaults, so a file exists for later loads and for the
            // first-use-guide merge in SaveAsync.
            if (!File.Exists(settingsPath))
            {
                var defaults = CreateValidatedDefaults();
                await SaveCoreAsync(defaults, settingsPath, cancellationToken).ConfigureAwait(false);
                return defaults;
            }

            try
            {
                return await LoadCoreAsync(settingsPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsInvalidSettingsException(exception))
            {
                // A normal start fails visibly instead of silently hiding the reason.
                Trace.TraceWarning(
                    "Talrelix settings at '{0}' are corrupted or incompatible: {1}",
                    settingsPath,
                    exception);

                // The unreadable file stays as it is. ResetAsync copies any existing file aside
                // before writing defaults over it.
                throw CreateCorruptedSettingsException(settingsPath, exception);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // Access failures anywhere in the block, including the first-run defaults write, are
            // rewrapped with the directory path and keep the original as inner exception. Other IO
            // errors pass through unchanged.
            throw CreateAccessException(exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        RewriteSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // This runs before the lock and outside the try, so invalid input surfaces as the
        // validator's own exception rather than SettingsCorruptedException, and nothing on disk is
        // touched.
        RewriteSettingsValidator.ValidateAndNormalize(settings);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_appPaths.SettingsDirectory);

            var settingsPath = GetSettingsPath();
            // This reads the current file first. If it cannot be parsed or validated, the save
            // fails with SettingsCorruptedException instead of overwriting it.
            await PreserveCompletedFirstUseGuideAsync(
                settings,
                settingsPath,
                cancellationToken).ConfigureAwait(false);
            await SaveCoreAsync(settings, settingsPath, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw CreateAccessException(exception);
        }
        catch (Exception exception) when (IsInvalidSettingsException(exception))
        {
            throw CreateCorruptedSettingsException(GetSettingsPath(), exception);
        }
        finally
        {
            _gate.Release();
        }

        // Reached only when every step above succeeded. Because it runs after the gate is
        // released, handlers may call back into this store without deadlocking.
        NotifySettingsChanged(settings);
    }

    public async Task<RewriteSettings> ResetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        RewriteSettings defaults;

        try
        {
            Directory.CreateDirectory(_appPaths.SettingsDirectory);

            var settingsPath = GetSettingsPath();
            // An existing file is copied aside whether or not it is valid.
            if (File.Exists(settingsPath))
            {
                BackupSettings(settingsPath);
            }

            defaults = CreateValidatedDefaults();
            // Unlike SaveAsync, no first-use-guide merge happens here, so that flag takes whatever
            // value the defaults carry.
            await SaveCoreAsync(defaults, settingsPath, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw CreateAccessException(exception);
        }
        finally
        {
            _gate.Release();
        }

        NotifySettingsChanged(defaults);
        return defaults;
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    private RewriteSettings CreateValidatedDefaults()
    {
        var defaults = _settingsDefaults.Create();
        // Defaults go through the same validator as stored data, so invalid defaults make
        // first-run load and reset fail.
        RewriteSettingsValidator.ValidateAndNormalize(defaults);
        return defaults;
    }

    private void NotifySettingsChanged(RewriteSettings settings)
    {
        // A settings observer must not undo a successful durable save.
        foreach (var handler in SettingsChanged?.GetInvocationList() ?? [])
        {
            // Each handler from a snapshot of the invocation list is called on its own. One
            // throwing observer is logged and the remaining ones still run.
            try
            {
                ((EventHandler<RewriteSettings>)handler)(this, settings);
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("A settings change observer failed: {0}", exception.Message);
            }
        }
    }

    private static async Task SaveCoreAsync(
        RewriteSettings settings,
        string settingsPath,
        CancellationToken cancellationToken)
    {
        // Same temporary-file pattern as elsewhere: a unique name, a complete write, then a move
        // over the target.
        var temporaryPath = $"{settingsPath}.{Guid.NewGuid():N}.tmp";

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
                await JsonSerializer.SerializeAsync(
                    stream,
                    settings,
                    SerializerOptions,
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The replacement file is complete before the destination path is changed.
            File.Move(temporaryPath, settingsPath, overwrite: true);
        }
        finally
        {
            // A temporary file remains only after a failed or cancelled write, and is removed so
            // none accumulate.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static async Task<RewriteSettings> LoadCoreAsync(
        string settingsPath,
        CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(settingsPath);

        var settings = await JsonSerializer.DeserializeAsync<RewriteSettings>(
            stream,
            SerializerOptions,
            cancellationToken).ConfigureAwait(false);

        // A file containing only the JSON literal null deserializes to null. Throwing
        // JsonException sends it through the corrupted-settings handling.
        if (settings is null)
        {
            throw new JsonException("The settings file did not contain a settings object.");
        }

        // Loaded data gets the same validation as data being saved. A SettingsValidationException
        // from here is treated as corruption by the callers' filters.
        RewriteSettingsValidator.ValidateAndNormalize(settings);
        return settings;
    }

    private static async Task PreserveCompletedFirstUseGuideAsync(
        RewriteSettings settings,
        string settingsPath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(settingsPath))
        {
            return;
        }

        var savedSettings = await LoadCoreAsync(settingsPath, cancellationToken).ConfigureAwait(false);
        // OR-merge: a saved true with incoming false writes true, and a saved false with incoming
        // true stays true. Once recorded, a save cannot clear the flag. The caller's object is
        // changed in place.
        settings.General.HasCompletedFirstUseGuide |= savedSettings.General.HasCompletedFirstUseGuide;
    }

    private void BackupSettings(string settingsPath)
    {
        // UTC time to the second plus a GUID. The GUID keeps two resets within one second from
        // colliding, since File.Copy without overwrite throws on an existing target.
        var backupFileName =
            $"settings.corrupt.{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.{Guid.NewGuid():N}.json";
        var backupPath = Path.Combine(_appPaths.SettingsDirectory, backupFileName);

        File.Copy(settingsPath, backupPath);
    }

    private string GetSettingsPath()
    {
        return Path.Combine(_appPaths.SettingsDirectory, SettingsFileName);
    }

    private UnauthorizedAccessException CreateAccessException(UnauthorizedAccessException innerException)
    {
        return new UnauthorizedAccessException(
            $"Talrelix cannot access its settings directory '{_appPaths.SettingsDirectory}'. " +
            "Make sure the current Windows user can read and write this folder.",
            innerException);
    }

    private static SettingsCorruptedException CreateCorruptedSettingsException(
        string settingsPath,
        Exception innerException)
    {
        return new SettingsCorruptedException(
            $"Talrelix settings at '{settingsPath}' are corrupted or incompatible.",
            innerException);
    }

    private static bool IsInvalidSettingsException(Exception exception)
    {
        // NotSupportedException comes from the serializer for shapes it cannot handle, and counts
        // as an incompatible file like parse and validation failures.
        return exception is JsonException or SettingsValidationException or NotSupportedException;
    }
}
