using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Talrelix.Desktop;

/// <summary>
/// Builds and starts the Talrelix Avalonia host without a platform-specific launcher.
/// </summary>
public static class TalrelixAppHost
{
    public const string BackgroundArgument = "--background";

    /// <summary>
    /// Starts the Avalonia classic desktop lifetime using the supplied service graph.
    /// </summary>
    public static int Run(string[] args, IServiceProvider services)
    {
        Configure(args, services);
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    /// <summary>
    /// Applies the saved language and hands the services and the start mode to <see cref="App"/>.
    /// </summary>
    internal static void Configure(string[] args, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(services);

        var settings = LoadSavedGeneralSettings(services);
        var showSettingsOnStartup = !Array.Exists(
            args,
            static arg => StringComparer.OrdinalIgnoreCase.Equals(arg, BackgroundArgument));
        App.ConfigureServices(services, showSettingsOnStartup, settings);
    }

    /// <summary>
    /// Builds the standard desktop Avalonia application.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }

    private static GeneralSettings? LoadSavedGeneralSettings(IServiceProvider services)
    {
        try
        {
            var settings = services
                .GetRequiredService<ISettingsStore>()
                .LoadAsync()
                .GetAwaiter()
                .GetResult();
            services.GetRequiredService<IApplicationLanguageService>()
                .Apply(settings.General.Language);
            return settings.General;
        }
        catch (Exception ex)
        {
            // Invalid persisted data must not prevent the application from
            // starting with default settings.
            Trace.TraceWarning(
                "The saved application preferences could not be loaded: {0}",
                ex.Message);
            return null;
        }
    }
}
