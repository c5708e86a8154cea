using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GardaNo.SDK.DotNet;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;
using Talrelix.Launcher;
using Talrelix.StandInServer;
using Talrelix.Stubs;

namespace Talrelix.Desktop.Tests;

/// <summary>
/// The program's start as the launcher joins it: its service graph on a fresh profile, with the Talrelix Cloud and
/// GardaNo stand-ins listening on 127.0.0.1, and the host's start with and without --background.
/// </summary>
public sealed class LauncherTests
{
    [AvaloniaFact]
    public async Task Launcher_graph_resolves_every_service_the_host_windows_and_settings_sections_ask_for()
    {
        // await using releases the windows, provider, server and folder even when an assertion
        // fails, so each test starts from an empty profile.
        await using var profile = await LauncherProfile.StartAsync();
        // Each type is resolved on its own below, so a missing registration makes
        // GetRequiredService throw and names the type that failed.
        Type[] requested =
        [
            // TalrelixAppHost and App
            typeof(ISettingsStore), typeof(IApplicationLanguageService), typeof(IThemeService),
            typeof(ApplicationViewModel), typeof(IAppDiagnosticsService), typeof(IWindowManager),
            typeof(IGlobalHotKeyCoordinator), typeof(SettingsRecoveryCoordinator), typeof(ISelfUpdateService),
            typeof(AppUpdateCoordinator), typeof(IAppAccessService), typeof(IAppRatingService),
            // WindowManager
            typeof(OnboardingWindow), typeof(RewritePopupWindow), typeof(ITextSelectionService),
            typeof(IKeyboardShortcutDisplayService), typeof(IPromptImprovementService),
            typeof(TextSelectionPermissionCoordinator), typeof(IStoreReviewService)
        ];

        foreach (var type in requested)
        {
            Assert.NotNull(profile.Services.GetRequiredService(type));
        }

        // The cloud and commerce interfaces must resolve to one shared instance, so both roles
        // work over the same object.
        Assert.Same(
            profile.Services.GetRequiredService<ITalrelixCloudService>(),
            profile.Services.GetRequiredService<ITalrelixCommerceService>());
        // The provider id in the default settings must match a registered IAiProvider, otherwise a
        // fresh profile would start on a provider that nothing implements.
        var defaultProviderId = profile.Services.GetRequiredService<ISettingsDefaults>().Create().AiProvider.ProviderId;
        Assert.Contains(profile.Services.GetServices<IAiProvider>(), provider => provider.Id == defaultProviderId);
        Assert.IsType<LicenseSettingsViewModel>(profile.Services.GetRequiredService<OnboardingWindow>().DataContext);

        // The settings window's view model builds every section from the graph once the settings are loaded.
        var settings = Assert.IsType<SettingsWindowViewModel>(profile.Services.GetRequiredService<SettingsWindow>().DataContext);
        // The view model loads settings asynchronously, so the sections are only checked once
        // IsReady turns true.
        await DesktopHarness.WaitForAsync(() => settings.IsReady ? settings : null);
        // A null status message means loading reported no problem.
        Assert.Null(settings.StatusMessage);
        // The section order is part of what is checked: settings, actions, license, then about.
        Assert.Equal(
            [
                SettingsWindowViewModel.SettingsSectionId, SettingsWindowViewModel.ActionsSectionId,
                SettingsWindowViewModel.LicenseSectionId, SettingsWindowViewModel.AboutSectionId
            ],
            settings.Sections.Select(section => section.Id));
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Start_on_a_fresh_profile_shows_onboarding_unless_started_in_the_background(bool background)
    {
        await using var profile = await LauncherProfile.StartAsync();
        // The lifetime starts with no main window, so MainWindow later shows only what the host
        // chose to open.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // The host gets this profile's services before App starts up. The background run passes
        // only BackgroundArgument and the foreground run passes no arguments.
        TalrelixAppHost.Configure(background ? [TalrelixAppHost.BackgroundArgument] : [], profile.Services);
        var app = new App { ApplicationLifetime = lifetime };
        app.Initialize();
        // Startup is driven directly here, with no platform run loop, while the headless platform
        // provides the windowing.
        app.OnFrameworkInitializationCompleted();

        if (background)
        {
            // The start sequence ends with the tray's cloud usage refresh; after it no window may have opened.
            var tray = profile.Services.GetRequiredService<ApplicationViewModel>();
            // The loading label is read first so that the wait can tell when the refresh has
            // replaced it.
            var loading = AppLocalizer.Get("Menu_CloudUsageLoading");
            await DesktopHarness.WaitForAsync(() => tray.CloudUsageMenuLabel != loading ? tray : null);
            // After the refresh, there are 20 rounds of draining the dispatcher with a 10 ms pause
            // each, about 200 ms in all. This gives a late window a chance to open before the test
            // asserts that none did.
            for (var pass = 0; pass < 20; pass++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }

            // Opened is filled by the WindowOpenedEvent class handler, so it holds every window of
            // any type opened since the profile started.
            Assert.Empty(profile.Opened);
            Assert.Null(lifetime.MainWindow);

            // The tray's "Settings" still brings a window up, which a profile without access turns into onboarding.
            App.RequestForegroundWindow();
        }

        // In both runs onboarding must become the visible main window. In the background run it
        // appears only after the foreground request.
        var onboarding = await DesktopHarness.WaitForAsync(
            () => lifetime.MainWindow is OnboardingWindow { IsVisible: true } window ? window : null);
        Assert.IsType<LicenseSettingsViewModel>(onboarding.DataContext);
        if (!background)
        {
            // In a normal start, onboarding is the one and only window opened.
            Assert.Equal(onboarding, Assert.Single(profile.Opened));
        }
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Update_check_shows_a_newer_important_release_from_the_manifest_and_nothing_for_the_current_one(bool newer)
    {
        // This is the running assembly's version. The not-newer case reports it back as the latest
        // version.
        var current = new AssemblyApplicationVersionProvider().GetVersion().Version;
        await using var profile = await LauncherProfile.StartAsync(new()
        {
            ["TalrelixCloud:LatestVersion"] = newer ? "99.0.0" : current,
            ["TalrelixCloud:ImportantUpdate"] = "true"
        });

        var updates = profile.Services.GetRequiredService<AppUpdateCoordinator>();
        await updates.CheckAsync();

        // For the current version there is no update, no importance flag despite the setting, and
        // an empty latest version.
        Assert.Equal(newer, updates.IsUpdateAvailable);
        Assert.Equal(newer, updates.IsImportant);
        Assert.Equal(newer ? "99.0.0" : string.Empty, updates.LatestVersion);
    }

    /// <summary>
    /// The launcher's graph over a temporary profile folder, pointed at the Talrelix Cloud and GardaNo stand-ins
    /// that it starts on 127.0.0.1.
    /// </summary>
    private sealed class LauncherProfile : IAsyncDisposable
    {
        private readonly WebApplication _server;
        private readonly ServiceProvider _services;
        private readonly IDisposable _openedHandler;
        private readonly string _directory;

        private LauncherProfile(WebApplication server, ServiceProvider services, string directory)
        {
            _server = server;
            _services = services;
            _directory = directory;
            // A class handler receives WindowOpenedEvent from every Window, so windows the graph
            // opens are captured without holding a reference to them. The returned IDisposable
            // removes the handler in DisposeAsync.
            _openedHandler = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
        }

        public IServiceProvider Services => _services;

        public List<Window> Opened { get; } = [];

        public static async Task<LauncherProfile> StartAsync(Dictionary<string, string?>? serverSettings = null)
        {
            // A unique temporary folder per profile holds the secret store file, the settings
            // folder and the GardaNo storage, and it is deleted on disposal.
            var directory = Directory.CreateTempSubdirectory("talrelix-launcher-").FullName;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Configuration.AddInMemoryCollection(serverSettings ?? []);
            builder.Logging.ClearProviders();
            // Port 0 lets the OS choose a free port, so profiles never compete for one. The bound
            // address is read back after StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var server = builder.Build();
            server.MapGardaNo();
            server.MapTalrelixCloud();
            await server.StartAsync();
            var baseUri = new Uri(server.Urls.First() + "/");

            // ValidateOnBuild makes the build fail at once if any registered service's
            // dependencies cannot be resolved, instead of failing later at first use.
            var services = new ServiceCollection()
                .AddTalrelix(new FileSecretStore(Path.Combine(directory, "keychain.json")), baseUri)
                .AddSingleton<IAppPaths>(new ProfilePaths(Path.Combine(directory, "settings")))
                .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
            // The resolved GardaNo options object is changed after the build to point at the local
            // server and the profile folder. This has to happen before any service reads it.
            var gardaNo = services.GetRequiredService<GardaNoOptions>();
            gardaNo.BaseUrl = baseUri;
            gardaNo.Settings.StorageDirectory = Path.Combine(directory, "gardano");
            return new LauncherProfile(server, services, directory);
        }

        /// <summary>
        /// Teardown runs in reverse order of setup. Windows close first, then the handler is
        /// removed, then the provider and server are disposed, and the folder is deleted last, once
        /// nothing still uses its files.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // The loop runs over a copy, so Opened may change while the windows close.
            foreach (var window in Opened.ToArray())
            {
                window.Close();
            }

            _openedHandler.Dispose();
            await _services.DisposeAsync();
            await _server.DisposeAsync();
            Directory.Delete(_directory, recursive: true);
        }
    }

    /// <summary>
    /// Points the graph's settings directory at the profile's settings subfolder.
    /// </summary>
    private sealed class ProfilePaths(string directory) : IAppPaths
    {
        public string SettingsDirectory { get; } = directory;
    }
}
