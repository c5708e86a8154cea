/*
 * Drives the tray menu's cloud usage entry. It reloads settings to see whether the
 * "talrelix-cloud" provider is selected, fetches quota status from the cloud service, and
 * publishes visibility, percent, label and gauge bitmaps as bindable properties. Refreshes run one
 * at a time behind a semaphore, and each refresh carries a version number; a later forced refresh
 * or Dispose bumps that number so UI updates from older refreshes are dropped. A refresh that is
 * not forced skips the fetch while a five-minute timestamp cache is fresh, and pushed quota events
 * also renew that cache. All property and icon changes run on the Avalonia UI thread.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Talrelix.Desktop.ViewModels;

public sealed partial class ApplicationViewModel : ViewModelBase, IDisposable
{
    private readonly ISettingsStore _settingsStore;
    private readonly ITalrelixCloudService _cloudService;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Initial and maximum count of 1, so only one refresh runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _cloudUsageRefreshGate = new(1, 1);
    /// <summary>
    /// IsCurrent compares against this counter; a queued UI update whose captured value no longer
    /// matches is discarded.
    /// </summary>
    private long _refreshVersion;
    /// <summary>
    /// UTC ticks of the last status fetch; 0 means nothing is cached, and Interlocked access lets
    /// refreshes and events touch it from any thread.
    /// </summary>
    private long _lastCloudUsageRefreshUtcTicks;
    private static readonly TimeSpan CloudUsageCacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Written inside UI-thread actions and read by the quota event handler, hence volatile.
    /// </summary>
    private volatile bool _usesTalrelixCloud;
    private volatile bool _disposed;
    private AccentColorPreference _accentColor = AccentColorPreference.Purple;
    /// <summary>
    /// The inputs the current bitmaps were drawn from; UpdateCloudUsageIcon compares against them
    /// to skip redrawing, and null means no icon exists.
    /// </summary>
    private int? _iconUsagePercent;
    private AccentColorPreference? _iconAccentColor;
    private string? _iconQuotaLevel;

    [ObservableProperty]
    private bool isCloudUsageVisible;

    [ObservableProperty]
    private bool isCloudUsageAvailable;

    [ObservableProperty]
    private int cloudUsagePercent;

    [ObservableProperty]
    private string cloudUsageMenuLabel = AppLocalizer.Get("Menu_CloudUsageLoading");

    [ObservableProperty]
    private Bitmap? cloudUsageMenuIcon;

    [ObservableProperty]
    private Bitmap? cloudUsagePopupIcon;

    public ApplicationViewModel(
        IWindowManager windowManager,
        IGlobalHotKeyCoordinator hotKeyCoordinator,
        ISettingsStore settingsStore,
        ITalrelixCloudService cloudService,
        TimeProvider timeProvider)
    {
        _settingsStore = settingsStore;
        _cloudService = cloudService;
        _timeProvider = timeProvider;
        _settingsStore.SettingsChanged += OnSettingsChanged;
        _cloudService.QuotaStatusChanged += OnQuotaStatusChanged;

        ShowSettingsCommand = new RelayCommand(() => windowManager.ShowSettings());
        // Opens settings on the "License" page.
        ShowCloudUsageCommand = new RelayCommand(() => windowManager.ShowSettings("License"));
        OpenRewriteCommand = new AsyncRelayCommand(() => hotKeyCoordinator.TriggerAsync());
        QuitCommand = new RelayCommand(windowManager.Quit);
    }

    public IRelayCommand ShowSettingsCommand { get; }

    public IRelayCommand ShowCloudUsageCommand { get; }

    public IAsyncRelayCommand OpenRewriteCommand { get; }

    public IRelayCommand QuitCommand { get; }

    public Task InitializeAsync() => RefreshCloudUsageAsync();

    public Task RefreshCloudUsageAsync() => RefreshCloudUsageAsync(forceRefresh: true);

    public Task RefreshCloudUsageIfStaleAsync() => RefreshCloudUsageAsync(forceRefresh: false);

    private async Task RefreshCloudUsageAsync(bool forceRefresh)
    {
        if (_disposed)
        {
            return;
        }

        // A forced call takes its version before waiting on the gate, so it invalidates any
        // refresh already queued or running; an unforced call takes its version only once it knows
        // it will fetch, so a cache hit invalidates nothing.
        var refreshVersion = forceRefresh ? Interlocked.Increment(ref _refreshVersion) : 0;
        await _cloudUsageRefreshGate.WaitAsync().ConfigureAwait(false);

        try
        {
            // Check cache freshness after acquiring the gate so stale callers re-check under lock.
            if (_disposed || (!forceRefresh && IsCloudUsageCacheFresh()))
            {
                return;
            }

            if (!forceRefresh)
            {
                refreshVersion = Interlocked.Increment(ref _refreshVersion);
            }

            await RefreshCloudUsageCoreAsync(refreshVersion).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed refresh cannot block every later one.
            _cloudUsageRefreshGate.Release();
        }
    }

    private async Task RefreshCloudUsageCoreAsync(long refreshVersion)
    {
        try
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
            // Ordinal, exact match on the provider id.
            var usesTalrelixCloud = string.Equals(
                settings.AiProvider.ProviderId,
                "talrelix-cloud",
                StringComparison.Ordinal);
            await RunOnUiThreadAsync(() =>
            {
                if (!IsCurrent(refreshVersion))
                {
                    return;
                }

                _usesTalrelixCloud = usesTalrelixCloud;
                _accentColor = settings.General.AccentColor;
                IsCloudUsageVisible = usesTalrelixCloud;
                // Cloud is selected but no status has arrived yet, so only the label changes to
                // loading and the fetch below fills in the rest.
                if (usesTalrelixCloud && !IsCloudUsageAvailable)
                {
                    CloudUsageMenuLabel = AppLocalizer.Get("Menu_CloudUsageLoading");
                    return;
                }

                // Switching away from cloud resets the percent, the cache and both bitmaps.
                if (!usesTalrelixCloud)
                {
                    IsCloudUsageAvailable = false;
                    CloudUsagePercent = 0;
                    ClearCloudUsageCache();
                    ClearCloudUsageIcon();
                }
            }).ConfigureAwait(false);

            // The version is checked again because a newer refresh or Dispose may have started
            // during the UI pass, and a stale refresh should not make the network call.
            if (!usesTalrelixCloud || !IsCurrent(refreshVersion))
            {
                return;
            }

            var status = await _cloudService.GetStatusAsync().ConfigureAwait(false);
            await ApplyStatusAsync(status, refreshVersion).ConfigureAwait(false);
            // Stamped after the apply has been queued and awaited, even if the apply was discarded
            // as stale.
            MarkCloudUsageCacheFresh();
        }
        catch (Exception ex)
        {
            // Clearing the timestamp makes the next unforced refresh fetch again instead of
            // waiting out five minutes.
            ClearCloudUsageCache();
            Trace.TraceInformation("Talrelix Cloud tray usage could not be refreshed: {0}", ex.Message);
            await RunOnUiThreadAsync(() =>
            {
                // The unavailable state is shown only if this refresh is still current and cloud
                // is still selected.
                if (!IsCurrent(refreshVersion) || !_usesTalrelixCloud)
                {
                    return;
                }

                IsCloudUsageAvailable = false;
                CloudUsagePercent = 0;
                CloudUsageMenuLabel = AppLocalizer.Get("Menu_CloudUsageUnavailable");
                ClearCloudUsageIcon();
            }).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Bumping the version makes any UI action still queued see itself as stale.
        Interlocked.Increment(ref _refreshVersion);
        _settingsStore.SettingsChanged -= OnSettingsChanged;
        _cloudService.QuotaStatusChanged -= OnQuotaStatusChanged;
        // The bitmaps are owned here and disposed before the properties are cleared.
        CloudUsageMenuIcon?.Dispose();
        CloudUsagePopupIcon?.Dispose();
        CloudUsageMenuIcon = null;
        CloudUsagePopupIcon = null;
    }

    private void OnSettingsChanged(object? sender, RewriteSettings settings)
    {
        // Fire-and-forget forced refresh; the core method catches its own exceptions.
        _ = RefreshCloudUsageAsync();
    }

    private void OnQuotaStatusChanged(object? sender, TalrelixCloudQuotaStatus status)
    {
        if (!_usesTalrelixCloud || _disposed)
        {
            return;
        }

        MarkCloudUsageCacheFresh();
        // The current version is read without bumping it, so the pushed status applies unless a
        // forced refresh starts before the UI action runs.
        var refreshVersion = Interlocked.Read(ref _refreshVersion);
        _ = ApplyStatusAsync(status, refreshVersion);
    }

    private bool IsCloudUsageCacheFresh()
    {
        var ticks = Interlocked.Read(ref _lastCloudUsageRefreshUtcTicks);
        if (ticks == 0)
        {
            return false;
        }

        // Example: last fetch at 10:00 and now 10:04 gives an age of 4 minutes, which is fresh; at
        // 10:05 it is stale; a negative age from a clock moved back also counts as stale.
        var age = _timeProvider.GetUtcNow() - new DateTimeOffset(ticks, TimeSpan.Zero);
        return age >= TimeSpan.Zero && age < CloudUsageCacheDuration;
    }

    private void MarkCloudUsageCacheFresh()
    {
        Interlocked.Exchange(ref _lastCloudUsageRefreshUtcTicks, _timeProvider.GetUtcNow().UtcTicks);
    }

    private void ClearCloudUsageCache()
    {
        Interlocked.Exchange(ref _lastCloudUsageRefreshUtcTicks, 0);
    }

    private Task ApplyStatusAsync(TalrelixCloudQuotaStatus status, long refreshVersion)
    {
        return RunOnUiThreadAsync(() =>
        {
            if (!IsCurrent(refreshVersion) || !_usesTalrelixCloud)
            {
                return;
            }

            // Out-of-range values are pinned, so 130 shows as 100 and -5 as 0.
            var usagePercent = Math.Clamp(status.ActiveUsagePercent, 0, 100);
            IsCloudUsageAvailable = true;
            CloudUsagePercent = usagePercent;
            CloudUsageMenuLabel = AppLocalizer.Format("Menu_CloudUsage", usagePercent);
            UpdateCloudUsageIcon(usagePercent, status.ActiveLevel);
        });
    }

    private bool IsCurrent(long refreshVersion) =>
        !_disposed && Interlocked.Read(ref _refreshVersion) == refreshVersion;

    private void UpdateCloudUsageIcon(int usagePercent, string? quotaLevel)
    {
        // Nothing is redrawn when both bitmaps exist and the percent, accent and level match; the
        // level is compared case-insensitively.
        if (CloudUsageMenuIcon is not null
            && CloudUsagePopupIcon is not null
            && _iconUsagePercent == usagePercent
            && _iconAccentColor == _accentColor
            && string.Equals(_iconQuotaLevel, quotaLevel, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var menuIcon = CloudUsageGaugeIconFactory.CreateForNativeMenu(
            usagePercent,
            _accentColor,
            quotaLevel);
        var popupIcon = CloudUsageGaugeIconFactory.CreateForPopup(
            usagePercent,
            _accentColor,
            quotaLevel);
        // The properties switch to the new bitmaps before the old ones are disposed, so a binding
        // never points at a disposed bitmap.
        var oldMenuIcon = CloudUsageMenuIcon;
        var oldPopupIcon = CloudUsagePopupIcon;
        CloudUsageMenuIcon = menuIcon;
        CloudUsagePopupIcon = popupIcon;
        _iconUsagePercent = usagePercent;
        _iconAccentColor = _accentColor;
        _iconQuotaLevel = quotaLevel;
        oldMenuIcon?.Dispose();
        oldPopupIcon?.Dispose();
    }

    /// <summary>
    /// The cached inputs are reset too, so the next update always redraws.
    /// </summary>
    private void ClearCloudUsageIcon()
    {
        var oldMenuIcon = CloudUsageMenuIcon;
        var oldPopupIcon = CloudUsagePopupIcon;
        CloudUsageMenuIcon = null;
        CloudUsagePopupIcon = null;
        _iconUsagePercent = null;
        _iconAccentColor = null;
        _iconQuotaLevel = null;
        oldMenuIcon?.Dispose();
        oldPopupIcon?.Dispose();
    }

    private static async Task RunOnUiThreadAsync(Action action)
    {
        // Already on the UI thread, the action runs inline; otherwise it is queued, and the await
        // finishes when it has run.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(action);
        }
    }
}
