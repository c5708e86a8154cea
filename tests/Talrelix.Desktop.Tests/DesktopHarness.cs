/*
 * Sets up the headless Avalonia test application and a per-test container for the settings window.
 * The assembly attributes name TestApp as the headless application and run the assembly's tests
 * one at a time. A DesktopHarness creates a temporary folder, registers real stores and view
 * models with DispatchProxy doubles for the rest, and records every window opened while it lives.
 * It also attaches the window manager to a lifetime proxy. Dispose closes those windows, disposes
 * the container and deletes the folder.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Desktop.Views;
using Talrelix.Infrastructure.Persistence;

[assembly: AvaloniaTestApplication(typeof(Talrelix.Desktop.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrelix.Desktop.Tests;

/// <summary>The headless application: the Fluent theme and the app's own style sheet, included by its avares path.</summary>
public sealed partial class TestApp : Application
{
    /// <summary>
    /// Avalonia.Headless looks up this static builder on the type named by AvaloniaTestApplication.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Loads the XAML markup that belongs to this partial class.
    /// </summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
}

/// <summary>
/// The settings window's services over a temporary settings folder: the real stores, window manager and
/// view models; platform, store and cloud services are doubles that answer "unavailable".
/// </summary>
internal sealed class DesktopHarness : IDisposable
{
    /// <summary>
    /// Class-handler subscription that adds every opened Window to Opened; disposing it stops the
    /// recording.
    /// </summary>
    private readonly IDisposable _openedHandler;
    private readonly ServiceProvider _services;

    public DesktopHarness(string? directory = null)
    {
        // Uses a temporary folder prefixed talrelix-desktop- unless one is supplied. Dispose
        // deletes it recursively in both cases.
        Directory = directory ?? System.IO.Directory.CreateTempSubdirectory("talrelix-desktop-").FullName;
        _openedHandler = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
        var paths = new TempPaths(Directory);
        var services = new ServiceCollection();
        services.AddSingleton<IAppPaths>(paths);
        services.AddSingleton<ISettingsDefaults>(new DefaultSettingsProvider(
            new KeyboardShortcut { Modifiers = ShortcutModifiers.Control | ShortcutModifiers.Shift, Key = "Space" }));
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IAppUpdatePreferenceStore, JsonAppUpdatePreferenceStore>();
        services.AddSingleton<IWindowManager, WindowManager>();
        services.AddSingleton<IThemeService, AvaloniaThemeService>();
        services.AddSingleton<IApplicationLanguageService, ApplicationLanguageService>();
        services.AddSingleton<IKeyboardShortcutDisplayService, KeyboardShortcutDisplayService>();
        services.AddSingleton<IApplicationVersionProvider, AssemblyApplicationVersionProvider>();
        services.AddSingleton<AppUpdateCoordinator>();
        services.AddSingleton<SettingsRecoveryCoordinator>();
        services.AddSingleton<LicenseSettingsViewModel>();
        services.AddSingleton<SettingsWindowViewModel>();
        // The window is a singleton whose DataContext is the singleton view model, so
        // Get<SettingsWindow>() and Get<SettingsWindowViewModel>() see the same pair.
        services.AddSingleton(provider => new SettingsWindow
        {
            DataContext = provider.GetRequiredService<SettingsWindowViewModel>()
        });
        services.AddSingleton<TextSelectionPermissionCoordinator>();
        services.AddSingleton(Unavailable<ITextSelectionService>());
        services.AddSingleton(Unavailable<IAppAccessService>());
        services.AddSingleton(Unavailable<ITalrelixCloudService>());
        services.AddSingleton(Unavailable<ITalrelixCommerceService>());
        services.AddSingleton(Unavailable<ILaunchAtLoginService>());
        services.AddSingleton(Unavailable<ISecretStore>());
        services.AddSingleton(Unavailable<IGlobalHotKeyCoordinator>());
        services.AddSingleton(Unavailable<IStoreReviewService>());
        services.AddSingleton(Unavailable<IAppUpdateClient>());
        services.AddSingleton(Unavailable<IExternalUriLauncher>());
        services.AddSingleton(Unavailable<IAppUpdatePlatformProvider>());
        services.AddSingleton(Unavailable<IAppDiagnosticsService>());
        _services = services.BuildServiceProvider();
        // Attaches the real window manager to the lifetime proxy; the out parameter hands back the
        // same object as its recording state.
        _services.GetRequiredService<IWindowManager>().Attach(LifetimeDouble.Create(out var lifetime));
        Lifetime = lifetime;
    }

    public string Directory { get; }
    public LifetimeDouble Lifetime { get; }
    public List<Window> Opened { get; } = [];
    public ISettingsStore Settings => _services.GetRequiredService<ISettingsStore>();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Replaces all saved actions with one per name. For ("A", "B") the actions get fresh ids,
    /// prompts "Prompt for A" and "Prompt for B", ShowResponse mode and Order 0 and 1.
    /// </summary>
    public async Task SaveActionsAsync(params string[] names)
    {
        var settings = await Settings.LoadAsync();
        settings.Actions = names
            .Select((name, index) => new RewriteAction
            {
                Id = Guid.NewGuid(),
                Name = name,
                Prompt = $"Prompt for {name}",
                ExecutionMode = ActionExecutionMode.ShowResponse,
                Order = index
            })
            .ToList();
        await Settings.SaveAsync(settings);
    }

    public async Task<SettingsWindowViewModel> ReadySettingsAsync()
    {
        var viewModel = Get<SettingsWindowViewModel>();
        // Waits, with the UI queue pumped, until the view model reports IsReady.
        return await WaitForAsync(() => viewModel.IsReady ? viewModel : null);
    }

    /// <summary>
    /// Each round runs queued UI jobs and then probes. The deadline is checked only when the probe
    /// yields null, so a value that appears late still wins once; otherwise the assertion fails the
    /// test. Rounds are 10 ms apart.
    /// </summary>
    public static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } value)
            {
                return value;
            }

            Assert.True(DateTime.UtcNow < deadline, "The expected state was not reached in time.");
            await Task.Delay(10);
        }
    }

    /// <summary>A double whose properties answer their default and whose asynchronous calls fail.</summary>
    public static T Unavailable<T>() where T : class
    {
        // DispatchProxy.Create requires T to be an interface, and each call returns a new proxy.
        return DispatchProxy.Create<T, UnavailableProxy>();
    }

    public void Dispose()
    {
        // Closes a snapshot of the list, so changes to Opened during closing do not disturb the
        // loop.
        foreach (var window in Opened.ToArray())
        {
            window.Close();
        }

        _openedHandler.Dispose();
        _services.Dispose();
        System.IO.Directory.Delete(Directory, recursive: true);
    }

    public class UnavailableProxy : DispatchProxy
    {
        /// <summary>
        /// This is the generic Task.FromException&lt;TResult&gt;. IsGenericMethod excludes the
        /// non-generic overload, so Single finds exactly one method.
        /// </summary>
        private static readonly MethodInfo FromException = typeof(Task)
            .GetMethods()
            .Single(method => method is { Name: nameof(Task.FromException), IsGenericMethod: true });

        /// <summary>
        /// Return values by type: Task gives a faulted task and Task&lt;T&gt; a faulted
        /// Task&lt;T&gt; built from the generic method. Any other value type gets its default
        /// (false for bool, 0 for int), and void or a reference type gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var returnType = targetMethod!.ReturnType;
            var error = new NotSupportedException($"{targetMethod.Name} is unavailable in tests.");
            if (returnType == typeof(Task))
            {
                return Task.FromException(error);
            }

            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return FromException.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, [error]);
            }

            return returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
        }
    }

    /// <summary>The desktop lifetime (not implementable in code, so a proxy): keeps the main window, records a shutdown.</summary>
    public class LifetimeDouble : UnavailableProxy
    {
        public bool ShutdownCalled { get; private set; }
        public Window? MainWindow { get; private set; }

        public static IClassicDesktopStyleApplicationLifetime Create(out LifetimeDouble state)
        {
            // The proxy instance is itself a LifetimeDouble, so casting through object exposes its
            // recorded state.
            var lifetime = DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, LifetimeDouble>();
            state = (LifetimeDouble)(object)lifetime;
            return lifetime;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // Recorded members still fall through to the base, so Shutdown returns nothing and
            // TryShutdown answers false. set_MainWindow stores the window, and get_MainWindow
            // returns it before the base is reached.
            switch (targetMethod!.Name)
            {
                case "Shutdown" or "TryShutdown":
                    ShutdownCalled = true;
                    break;
                case "set_MainWindow":
                    MainWindow = (Window?)args![0];
                    break;
                case "get_MainWindow":
                    return MainWindow;
            }

            return base.Invoke(targetMethod, args);
        }
    }

    /// <summary>
    /// Points only the settings directory at the harness folder.
    /// </summary>
    private sealed class TempPaths(string directory) : IAppPaths
    {
        public string SettingsDirectory { get; } = directory;
    }
}
