/*
 * Builds the app, OS, device, locale and SDK values sent with each request, using the entry
 * assembly, RuntimeInformation and the current culture, time zone and region.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GardaNo.SDK.DotNet.Internal;

internal static class GardaNoPlatformDefaults
{
    /// <summary>
    /// Uses the informational version first and falls back to the assembly version. Returns null
    /// when there is no entry assembly.
    /// </summary>
    internal static string? AppVersion() => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

    /// <summary>
    /// Version.Build is -1 when the version has only two parts, so 1.2 gives "0", not "-1".
    /// </summary>
    internal static string? BuildNumber() => Assembly.GetEntryAssembly()?.GetName().Version is { } version
        ? Math.Max(0, version.Build).ToString(CultureInfo.InvariantCulture)
        : null;

    internal static string Platform() => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "dotnet";
    internal static string OperatingSystemVersion() => RuntimeInformation.OSDescription.Trim();
    /// <summary>
    /// Combines OS and process architecture, for example "Arm64-X64" for an x64 process running
    /// under emulation on Arm64.
    /// </summary>
    internal static string DeviceModel() => $"{RuntimeInformation.OSArchitecture}-{RuntimeInformation.ProcessArchitecture}";
    internal static string? Language() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    internal static string? CountryCode()
    {
        // RegionInfo.CurrentRegion can throw ArgumentException for some culture settings; in that
        // case the country code is null.
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch (ArgumentException) { return null; }
    }
    internal static string TimeZone() => TimeZoneInfo.Local.Id;
    internal static string SdkVersion() => GardaNoVersion.Current;
    internal static void Log(string? message, Exception? exception = null) { }
}
