/*
 * Checks once per instance whether a newer app version is published for the current platform. It
 * exposes the result as bindable properties and a command that opens the store page, and shows a
 * one-time dialog for important updates. CheckAsync starts CheckCoreAsync, which fetches a
 * manifest, validates its store URI and version, and on success calls ApplyAvailableUpdate to fill
 * the observable state. NotifyExplicitInteractionAsync awaits that check before
 * ShowImportantUpdateIfRequiredAsync reads the state, so the dialog can only follow a completed
 * check. SimulateAsync feeds a locally built manifest through the same state and dialog path
 * without persisting that the dialog was shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public sealed partial class AppUpdateCoordinator : ObservableObject,
                                                   IDebugAppUpdateService
{
    private readonly IAppUpdateClient _client;
    private readonly IApplicationVersionProvider _versionProvider;
    private readonly IAppUpdatePreferenceStore _preferenceStore;
    private readonly IWindowManager _windowManager;
    private readonly IExternalUriLauncher _uriLauncher;
    private readonly IAppUpdatePlatformProvider _platformProvider;
    /// <summary>
    /// Guards _checkTask so that concurrent callers of CheckAsync share one check instead of
    /// starting several.
    /// </summary>
    private readonly object _checkSync = new();
    private readonly SemaphoreSlim _importantPresentationGate = new(1, 1);
    private Task _checkTask;
    private Uri _storeUri;
    /// <summary>
    /// The last important version shown in this process, compared ordinally with LatestVersion so
    /// the same version does not trigger a second dialog.
    /// </summary>
    private string _presentedImportantVersion;
    /// <summary>
    /// Incremented atomically per simulation, so each simulated manifest gets a distinct version
    /// and the important dialog can appear again.
    /// </summary>
    private int _debugSimulationSequence;

    public AppUpdateCoordinator(
        IAppUpdateClient client,
        IApplicationVersionProvider versionProvider,
        IAppUpdatePreferenceStore preferenceStore,
        IWindowManager windowManager,
        IExternalUriLauncher uriLauncher,
        IAppUpdatePlatformProvider platformProvider)
    {
        _client = client;
        _versionProvider = versionProvider;
        _preferenceStore = preferenceStore;
        _windowManager = windowManager;
        _uriLauncher = uriLauncher;
        _platformProvider = platformProvider;
        // The command can execute only while an update is known; OnIsUpdateAvailableChanged
        // refreshes that state whenever the flag changes.
        OpenStoreCommand = new AsyncRelayCommand(
            OpenStoreAsync,
            () => IsUpdateAvailable);
    }

    [ObservableProperty]
    private bool isUpdateAvailable;

    [ObservableProperty]
    private bool isImportant;

    [ObservableProperty]
    private string latestVersion = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    public IAsyncRelayCommand OpenStoreCommand { get; }

    /// <summary>
    /// Every caller gets the first started task, even after it has finished, so the manifest is
    /// fetched at most once per instance and later calls never re-check.
    /// </summary>
    public Task CheckAsync()
    {
        Task checkTask;
        lock (_checkSync)
        {
            checkTask = _checkTask;
            if (checkTask is null)
            {
                _checkTask = checkTask = CheckCoreAsync();
            }
        }

        return checkTask;
    }

    public async Task NotifyExplicitInteractionAsync()
    {
        await CheckAsync().ConfigureAwait(true);
        // Passing true makes the dialog consult and record the stored last-presented version, so
        // an important update is not shown again in a later session.
        await ShowImportantUpdateIfRequiredAsync(persistPresentation: true).ConfigureAwait(true);
    }

#pragma warning disable CA1801
    public async Task SimulateAsync(bool isImportant)
    {
        var platform = _platformProvider.GetCurrentPlatform();
        if (platform is null)
        {
            return;
        }

        // Sequence 1 gives version 99.0.1, sequence 2 gives 99.0.2, and so on.
        var sequence = Interlocked.Increment(ref _debugSimulationSequence);
        var storeUri = platform is AppUpdatePlatform.MacOs
            ? new Uri("https://apps.apple.com/app/talrelix/id000000000")
            : new Uri("ms-windows-store://pdp/?ProductId=DEBUG");

        var manifest = new AppUpdateManifest(
            $"99.0.{sequence}",
            isImportant,
            storeUri);
        // No version comparison or URI policy check happens on this path; OpenStoreAsync still
        // checks the URI before launching it.
        ApplyAvailableUpdate(manifest);

        if (isImportant)
        {
            // Presentation is not persisted, so simulations leave the stored preference untouched.
            await ShowImportantUpdateIfRequiredAsync(persistPresentation: false).ConfigureAwait(true);
        }
    }
#pragma warning restore CA1801

    /// <summary>
    /// Failures inside the try block are logged and swallowed, leaving the update state unset
    /// rather than faulting the shared check task.
    /// </summary>
    private async Task CheckCoreAsync()
    {
        var platform = _platformProvider.GetCurrentPlatform();
        if (platform is null)
        {
            return;
        }

        try
        {
            var manifest = await _client.GetManifestAsync(platform.Value).ConfigureAwait(true);
            var currentVersion = _versionProvider.GetVersion().Version;
            if (manifest is null)
            {
                return;
            }

            // Rejecting a disallowed URI here keeps IsUpdateAvailable false for that manifest.
            if (!AppStoreUriPolicy.IsAllowed(platform.Value, manifest.StoreUrl))
            {
                Trace.TraceInformation(
                    "The application update manifest contained a Store URI that is not allowed.");
                return;
            }

            if (!TryParseMarketingVersion(currentVersion, out var current)
                || !TryParseMarketingVersion(manifest.LatestVersion, out var latest))
            {
                Trace.TraceInformation(
                    "The application update manifest contained an invalid marketing version.");
                return;
            }

            // An equal or older published version, for example 1.2 against a current 1.2.0, leaves
            // the update state unchanged.
            if (CompareVersions(latest, current) <= 0)
            {
                return;
            }

            ApplyAvailableUpdate(manifest);
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(
                "The application update check could not be completed: {0}",
                ex.Message);
        }
    }

    private void ApplyAvailableUpdate(AppUpdateManifest manifest)
    {
        // IsUpdateAvailable is set last, after _storeUri, so by the time the command's CanExecute
        // turns true the store URI is already in place.
        LatestVersion = manifest.LatestVersion;
        IsImportant = manifest.IsImportant;
        Message = AppLocalizer.Format(
            manifest.IsImportant ? "Update_ImportantAvailable" : "Update_Available",
            manifest.LatestVersion);
        _storeUri = manifest.StoreUrl;
        IsUpdateAvailable = true;
    }

    private async Task ShowImportantUpdateIfRequiredAsync(bool persistPresentation)
    {
        // Serializes presentations so two concurrent callers cannot both pass the version check
        // and open two dialogs.
        await _importantPresentationGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!IsUpdateAvailable
                || !IsImportant
                || string.Equals(
                    _presentedImportantVersion,
                    LatestVersion,
                    StringComparison.Ordinal))
            {
                return;
            }

            if (persistPresentation)
            {
                try
                {
                    var presentedVersion = await _preferenceStore
                        .GetLastPresentedImportantVersionAsync()
                        .ConfigureAwait(true);
                    // A version already shown in an earlier session is remembered in memory and
                    // skipped.
                    if (string.Equals(presentedVersion, LatestVersion, StringComparison.Ordinal))
                    {
                        _presentedImportantVersion = LatestVersion;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A failed read is only logged; the dialog is still shown.
                    Trace.TraceInformation(
                        "The update notification preference could not be read: {0}",
                        ex.Message);
                }
            }

            var version = LatestVersion;
            // Recorded before the dialog is awaited, so the version counts as shown in this
            // process even if showing the dialog throws.
            _presentedImportantVersion = version;
            var openStore = await _windowManager.ShowConfirmationAsync(
                                AppLocalizer.Get("Update_ImportantTitle"),
                                AppLocalizer.Format("Update_ImportantMessage", version),
                                AppLocalizer.Get("Update_OpenStore"),
                                AppLocalizer.Get("Update_Later"))
                            .ConfigureAwait(true);

            if (persistPresentation)
            {
                try
                {
                    // Saved whether or not the user chose to open the store.
                    await _preferenceStore
                        .SetLastPresentedImportantVersionAsync(version)
                        .ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(
                        "The update notification preference could not be saved: {0}",
                        ex.Message);
                }
            }

            if (openStore)
            {
                await OpenStoreAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(
                "The important update notification could not be shown: {0}",
                ex.Message);
        }
        finally
        {
            // Released in finally so a failure anywhere above cannot leave later presentations
            // waiting forever.
            _importantPresentationGate.Release();
        }
    }

    private async Task OpenStoreAsync()
    {
        // Re-validated at launch time because _storeUri may come from SimulateAsync, which skips
        // the policy check; a missing platform, a missing URI or a disallowed URI does nothing.
        var platform = _platformProvider.GetCurrentPlatform();
        var storeUri = _storeUri;
        if (platform is null
            || storeUri is null
            || !AppStoreUriPolicy.IsAllowed(platform.Value, storeUri))
        {
            return;
        }

        try
        {
            await _uriLauncher.OpenAsync(storeUri).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.TraceInformation("The application Store page could not be opened: {0}", ex.Message);
        }
    }

    partial void OnIsUpdateAvailableChanged(bool value)
    {
        OpenStoreCommand.NotifyCanExecuteChanged();
    }

    private static bool TryParseMarketingVersion(
        string? value,
        out IReadOnlyList<int> components)
    {
        // Left empty on every failure path.
        components = [];
        var trimmed = value?.Trim() ?? string.Empty;
        // An optional leading v is accepted, so v1.2.3 parses to [1, 2, 3]; null becomes an empty
        // string, which splits into one part and fails.
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        var parts = trimmed.Split('.');
        // Two to four dot-separated parts are required, so 1 and 1.2.3.4.5 are both rejected.
        if (parts.Length is < 2 or > 4)
        {
            return false;
        }

        var parsed = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            // Any non-numeric or negative part rejects the whole version.
            if (!int.TryParse(parts[index], out var number) || number < 0)
            {
                return false;
            }

            parsed[index] = number;
        }

        components = parsed;
        return true;
    }

    private static int CompareVersions(
        IReadOnlyList<int> left,
        IReadOnlyList<int> right)
    {
        // Missing trailing components count as zero, so 1.2 equals 1.2.0; comparison is numeric,
        // so 1.10 is newer than 1.9.
        var count = Math.Max(left.Count, right.Count);
        for (var index = 0; index < count; index++)
        {
            var comparison = (index < left.Count ? left[index] : 0)
                .CompareTo(index < right.Count ? right[index] : 0);
            if (comparison is not 0)
            {
                return comparison;
            }
        }

        return 0;
    }
}
