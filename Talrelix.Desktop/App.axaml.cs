/*
 * Configures and starts the Avalonia desktop application from a service provider that
 * ConfigureServices must supply before Avalonia starts. After framework initialization it applies
 * the saved theme, binds the application view model, starts diagnostics and rating in the
 * background, and attaches the window manager to the desktop lifetime. A background startup
 * sequence then runs settings recovery, the optional self-updater, hot keys, the update check,
 * access lookup, cloud sync and view model setup. It ends by choosing between the settings and
 * onboarding windows. Static flags let a foreground request that arrives before this sequence
 * finishes be honored when it finishes, and exit detaches handlers and gives diagnostics up to one
 * second to stop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using System;
using System.Diagnostics;
using System.Threading;
using Avalonia.Styling;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop;

public sealed partial class App : Application
{
    /// <summary>
    /// These static fields are shared by the static entry points and the instance, and
    /// ConfigureServices resets all of them except the service provider, which it replaces.
    /// </summary>
    private static IServiceProvider? _services;
    private static bool _showSettingsOnStartup = true;
    private static GeneralSettings? _savedGeneralSettings;
    /// <summary>
    /// Records a foreground request even when it arrives before the initial window is ready, so
    /// CompleteInitialWindowSetup can still act on it.
    /// </summary>
    private static bool _foregroundWindowRequested;
    /// <summary>
    /// Until this is true, ShowRequestedForegroundWindow returns without showing anything, and only
    /// _foregroundWindowRequested keeps the request.
    /// </summary>
    private static bool _initialWindowReady;
    private static bool _initialAccessGranted;
    private static IWindowManager? _initialWindowManager;
    private ApplicationViewModel? _applicationViewModel;
    private IApplicationActivationSource? _activationSource;
    private IAppDiagnosticsService? _diagnostics;
    /// <summary>
    /// Keeps the tray menus whose NeedsUpdate handler Initialize attached, so the exit handler can
    /// detach exactly those.
    /// </summary>
    private readonly System.Collections.Generic.List<NativeMenu> _trayMenus = [];

    /// <summary>
    /// If this has not run first, OnFrameworkInitializationCompleted throws
    /// InvalidOperationException, and a null provider is rejected here.
    /// </summary>
    public static void ConfigureServices(
        IServiceProvider services,
        bool showSettingsOnStartup = true,
        GeneralSettings? savedGeneralSettings = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _showSettingsOnStartup = showSettingsOnStartup;
        _savedGeneralSettings = savedGeneralSettings;
        _foregroundWindowRequested = false;
        _initialWindowReady = false;
        _initialAccessGranted = false;
        _initialWindowManager = null;
    }

    /// <summary>
    /// The flag is set at once, and the show is posted to the UI thread with preferSettings true.
    /// If startup has finished, settings opens; if not, the posted call returns early and
    /// CompleteInitialWindowSetup reads the flag later.
    /// </summary>
    public static void RequestForegroundWindow()
    {
        _foregroundWindowRequested = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowRequestedForegroundWindow(preferSettings: true));
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Icons come from the tray icons declared for the application, and each gets a generated
        // icon and, when it has a menu, a refresh hook.
        var icons = TrayIcon.GetIcons(this);
        if (icons is not null)
        {
            foreach (var icon in icons)
            {
                icon.Icon = AppIconFactory.Create();
                var menu = icon.Menu;
                if (menu is not null)
                {
                    menu.NeedsUpdate += OnTrayMenuNeedsUpdate;
                    _trayMenus.Add(menu);
                }
            }
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = _services ?? throw new InvalidOperationException(
            "Talrelix services must be configured before starting Avalonia.");

        ApplySavedAppearance(services);
        _applicationViewModel = services.GetRequiredService<ApplicationViewModel>();
        DataContext = _applicationViewModel;
        _diagnostics = services.GetRequiredService<IAppDiagnosticsService>();
        // The handler is removed again in OnDesktopLifetimeExit.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        _ = InitializeDiagnosticsAsync(services);

        // A subscription is only made when the platform offers IActivatableLifetime.
        if (this.TryGetFeature<IActivatableLifetime>() is { } activatable)
        {
            SubscribeToActivation(new AvaloniaApplicationActivationSource(activatable));
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, closing the last window does not end the application.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += OnDesktopLifetimeExit;
            var windowManager = services.GetRequiredService<IWindowManager>();
            windowManager.Attach(desktop);
            windowManager.PreparePopup();

            var hotKeyCoordinator = services.GetRequiredService<IGlobalHotKeyCoordinator>();
            // The task is not awaited, and ShowInitialWindowAsync catches its own exceptions.
            _ = ShowInitialWindowAsync(services, windowManager, hotKeyCoordinator);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ApplySavedAppearance(IServiceProvider services)
    {
        // Without saved settings, the theme is left as it is.
        if (_savedGeneralSettings is null)
        {
            return;
        }

        services.GetRequiredService<IThemeService>()
            .Apply(_savedGeneralSettings.Theme, _savedGeneralSettings.AccentColor);
    }

    private static async System.Threading.Tasks.Task ShowInitialWindowAsync(
        IServiceProvider services,
        IWindowManager windowManager,
        IGlobalHotKeyCoordinator hotKeyCoordinator)
    {
        // Remember the tray controller before the first asynchronous suspension can return control
        // to Avalonia's startup thread.
        _initialWindowManager = windowManager;

        try
        {
            var recoveryCoordinator = services.GetRequiredService<SettingsRecoveryCoordinator>();
            var settingsAvailable = await recoveryCoordinator.EnsureSettingsAvailableAsync();
            // Returning here skips CompleteInitialWindowSetup, so _initialWindowReady stays false
            // and later foreground requests show nothing.
            if (!settingsAvailable)
            {
                return;
            }

            await StartSelfUpdaterSafelyAsync(services);

            hotKeyCoordinator.StartAsync();

            services.GetRequiredService<AppUpdateCoordinator>().CheckAsync();

            var appAccessService = services.GetRequiredService<IAppAccessService>();
            var accessStatus = await appAccessService.GetStatusAsync();
            await TalrelixCloudSynchronization.SynchronizeSafelyAsync(services, accessStatus);

            var appViewModel = services.GetRequiredService<ApplicationViewModel>();
            await appViewModel.InitializeAsync();

            // For example, with access false and _showSettingsOnStartup true, onboarding is shown.
            CompleteInitialWindowSetup(accessStatus.HasAccess);
        }
        catch (Exception exception)
        {
            // Any failure in the sequence counts as no access, so a window a startup flag asked
            // for still appears as onboarding.
            Trace.TraceWarning("Talrelix access could not be initialized: {0}", exception.Message);
            CompleteInitialWindowSetup(hasAccess: false);
        }
    }

    private static async System.Threading.Tasks.Task StartSelfUpdaterSafelyAsync(IServiceProvider services)
    {
        var updater = services.GetRequiredService<ISelfUpdateService>();
        // When the updater is unavailable it is skipped silently, and a start failure is only
        // traced, so startup continues either way.
        if (!updater.IsAvailable)
        {
            return;
        }

        try
        {
            await updater.StartAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                "The native application updater could not be started: {0}",
                exception.Message);
        }
    }

    private static void CompleteInitialWindowSetup(bool hasAccess)
    {
        _initialAccessGranted = hasAccess;
        _initialWindowReady = true;

        // A window appears only if startup asked for one or a request arrived before readiness.
        if (_showSettingsOnStartup || _foregroundWindowRequested)
        {
            ShowRequestedForegroundWindow(preferSettings: false);
        }
    }

    private static void ShowRequestedForegroundWindow(bool preferSettings)
    {
        if (!_initialWindowReady || _initialWindowManager is null)
        {
            return;
        }

        // A posted request always opens settings. Completed startup opens settings when access was
        // granted and onboarding otherwise.
        if (preferSettings || _initialAccessGranted)
        {
            _initialWindowManager.ShowSettings();
        }
        else
        {
            _initialWindowManager.ShowOnboarding();
        }
    }

    /// <summary>
    /// Diagnostics and rating fail independently, so a diagnostics failure does not prevent rating
    /// initialization.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeDiagnosticsAsync(IServiceProvider services)
    {
        if (_diagnostics is not null)
        {
            try
            {
                await _diagnostics.StartAsync();
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Application diagnostics could not be initialized: {0}", exception.Message);
            }
        }

        try
        {
            var ratingService = services.GetRequiredService<IAppRatingService>();
            await ratingService.InitializeAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Application rating could not be initialized: {0}", exception.Message);
        }
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs eventArgs)
    {
        // Only exceptions that terminate the process and are real Exception objects are passed to
        // diagnostics.
        if (!eventArgs.IsTerminating || eventArgs.ExceptionObject is not Exception exception)
        {
            return;
        }

        _diagnostics?.CaptureUnhandledException(exception);
    }

    private void OnApplicationActivated(object? sender, ActivatedEventArgs eventArgs)
    {
        // Only activations of kind Background bring a window forward.
        if (eventArgs.Kind == ActivationKind.Background)
        {
            RequestForegroundWindow();
        }
    }

    /// <summary>
    /// The source is stored so the exit handler can unsubscribe from it.
    /// </summary>
    internal void SubscribeToActivation(IApplicationActivationSource activationSource)
    {
        ArgumentNullException.ThrowIfNull(activationSource);

        _activationSource = activationSource;
        _activationSource.Activated += OnApplicationActivated;
    }

    private void OnDesktopLifetimeExit(object? sender, ControlledApplicationLifetimeExitEventArgs eventArgs)
    {
        // Handlers are detached before the list is cleared, because clearing first would lose the
        // references needed to detach them.
        foreach (var menu in _trayMenus)
        {
            menu.NeedsUpdate -= OnTrayMenuNeedsUpdate;
        }

        _trayMenus.Clear();

        if (_activationSource is not null)
        {
            _activationSource.Activated -= OnApplicationActivated;
            _activationSource = null;
        }

        _applicationViewModel?.Dispose();
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;

        if (_diagnostics is null)
        {
            return;
        }

        // Exit blocks on StopAsync, and the one-second token limits that wait. A cancellation or a
        // disposed object during stop is ignored.
        using var cancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            _diagnostics.StopAsync(cancellationSource.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnTrayMenuNeedsUpdate(object? sender, EventArgs eventArgs)
    {
        // The returned task is discarded, so the tray menu does not wait for the refresh.
        _applicationViewModel?.RefreshCloudUsageIfStaleAsync();
    }
}
