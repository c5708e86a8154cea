/*
 * Builds one service provider for the desktop app, runs the Avalonia host over it, and disposes
 * the provider whether the host returns or throws. AddTalrelix adds the infrastructure and AI
 * provider registrations first, then the cloud clients, desktop services, windows with their view
 * models, and finally the providers for operating system, store and updater features. Every
 * registration made here is a singleton, so each window and view model lives for the whole
 * process. The cloud base address is read once at startup from an environment variable, falling
 * back to TalrelixCloudService's configured address.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Desktop;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;
using Talrelix.Infrastructure.DependencyInjection;
using Talrelix.Providers.Cloud;
using Talrelix.Providers.OpenAI.DependencyInjection;
using Talrelix.Stubs;

namespace Talrelix.Launcher;

/// <summary>
/// Starts Talrelix: builds the service graph and runs the Avalonia host.
/// </summary>
internal static class Program
{
    /// <summary>
    /// When set, the Talrelix Cloud API base address used instead of the packaged one.
    /// </summary>
    internal const string CloudBaseUrlVariable = "TALRELIX_CLOUD_BASE_URL";

    /// <summary>
    /// UI frameworks on Windows require the main thread to be a single-threaded COM apartment
    /// before any window is created.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var services = new ServiceCollection();
        services.AddTalrelix(new FileSecretStore(), GetCloudBaseUri());
        var provider = services.BuildServiceProvider();
        try
        {
            // The host's return value becomes the process exit code.
            return TalrelixAppHost.Run(args, provider);
        }
        finally
        {
            // GardaNo's client can only be disposed asynchronously; off the UI thread, whose dispatcher has stopped.
            Task.Run(() => provider.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Registers every service the Talrelix host, its windows and view models resolve, as singletons.
    /// </summary>
    internal static IServiceCollection AddTalrelix(
        this IServiceCollection services,
        ISecretStore platformSecretStore,
        Uri cloudBaseUri)
    {
        services.AddRewriteInfrastructure(platformSecretStore, CreateDefaultKeyboardShortcut());
        services.AddRewriteAiProviders();
        // If IAiProvider is also registered earlier, a single resolve returns this one, the last
        // added, while resolving an enumerable returns all of them.
        services.AddSingleton<IAiProvider, TalrelixCloudProvider>();

        // Resolving the two interfaces through this concrete registration makes both share one
        // instance; registering each interface with its own implementation would create two
        // services with separate state.
        services.AddSingleton(serviceProvider => new TalrelixCloudService(
            new HttpClient { BaseAddress = cloudBaseUri },
            serviceProvider.GetRequiredService<ISecretStore>(),
            serviceProvider.GetRequiredService<ICloudStoreProofProvider>()));
        services.AddSingleton<ITalrelixCloudService>(serviceProvider => serviceProvider.GetRequiredService<TalrelixCloudService>());
        services.AddSingleton<ITalrelixCommerceService>(serviceProvider => serviceProvider.GetRequiredService<TalrelixCloudService>());
        // The update client gets its own HttpClient with the same base address, held for the
        // container's lifetime.
        services.AddSingleton<IAppUpdateClient>(_ => new HttpAppUpdateClient(new HttpClient { BaseAddress = cloudBaseUri }));

        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ApplicationViewModel>();
        services.AddSingleton<IWindowManager, WindowManager>();
        services.AddSingleton<AppUpdateCoordinator>();
        services.AddSingleton<IDebugAppUpdateService>(serviceProvider => serviceProvider.GetRequiredService<AppUpdateCoordinator>());
        services.AddSingleton<IThemeService, AvaloniaThemeService>();
        services.AddSingleton<IApplicationLanguageService, ApplicationLanguageService>();
        services.AddSingleton<IDebugCrashService, DebugCrashService>();
        services.AddSingleton<IGlobalHotKeyCoordinator, GlobalHotKeyCoordinator>();
        services.AddSingleton<SettingsRecoveryCoordinator>();
        services.AddSingleton<TextSelectionPermissionCoordinator>();
        services.AddSingleton<IPromptImprovementService, PromptImprovementService>();
        services.AddSingleton<IKeyboardShortcutDisplayService, KeyboardShortcutDisplayService>();
        services.AddSingleton<IApplicationVersionProvider, AssemblyApplicationVersionProvider>();
        services.AddSingleton<IExternalUriLauncher, ExternalUriLauncher>();
        services.AddSingleton<ILaunchAtLoginService, XdgAutostartLaunchAtLoginService>();
        services.AddSingleton<IAppUpdatePlatformProvider, AppUpdatePlatformProvider>();

        services.AddSingleton<SettingsWindowViewModel>();
        // Built by a factory on first resolve, after its view model, so no window exists until
        // something asks for it.
        services.AddSingleton(serviceProvider => new SettingsWindow
        {
            DataContext = serviceProvider.GetRequiredService<SettingsWindowViewModel>()
        });
        services.AddSingleton<LicenseSettingsViewModel>();
        // Gets the same LicenseSettingsViewModel instance that every other consumer receives.
        services.AddSingleton(serviceProvider => new OnboardingWindow(serviceProvider.GetRequiredService<LicenseSettingsViewModel>()));
        services.AddSingleton<RewritePopupViewModel>();
        services.AddSingleton(serviceProvider => new RewritePopupWindow(serviceProvider.GetRequiredService<RewritePopupViewModel>()));

        // Stand-ins for the operating system, store and updater services this build has not.
        services.AddSingleton<IAppPurchaseProvider, AppStoreStandIn>();
        services.AddSingleton<ICloudStoreProofProvider, StandInCloudStoreProofProvider>();
        services.AddSingleton<IStoreReviewService, StandInStoreReviewService>();
        services.AddSingleton<ISelfUpdateService, StandInSelfUpdateService>();
        services.AddSingleton<ITextSelectionService, StandInTextSelectionService>();
        services.AddSingleton<IGlobalHotKeyService, StandInGlobalHotKeyService>();
        // A throwaway provider is constructed just for this check; Replace removes the first
        // IAppUpdatePlatformProvider registration, the one added earlier, and adds this one, so
        // only one remains.
        if (new AppUpdatePlatformProvider().GetCurrentPlatform() is null)
        {
            services.Replace(ServiceDescriptor.Singleton<IAppUpdatePlatformProvider, StandInAppUpdatePlatformProvider>());
        }

        return services;
    }

    private static Uri GetCloudBaseUri()
    {
        // An empty variable falls back to the configured address. Trailing slashes collapse to
        // one, so "…/api//" becomes "…/api/"; keeping the slash stops relative request paths from
        // dropping the last segment. A malformed value throws UriFormatException at startup.
        return Environment.GetEnvironmentVariable(CloudBaseUrlVariable) is { Length: > 0 } baseUrl
            ? new Uri(baseUrl.TrimEnd('/') + "/")
            : TalrelixCloudService.GetConfiguredBaseUri();
    }

    private static KeyboardShortcut CreateDefaultKeyboardShortcut()
    {
        // On macOS this gives Meta+Shift+Space, elsewhere Control+Shift+Space.
        return new KeyboardShortcut
        {
            Modifiers = (OperatingSystem.IsMacOS() ? ShortcutModifiers.Meta : ShortcutModifiers.Control)
                | ShortcutModifiers.Shift,
            Key = "Space"
        };
    }
}
