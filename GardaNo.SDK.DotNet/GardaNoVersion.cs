/*
 * Exposes the SDK version string, resolved once from the assembly's informational version, else
 * its three-part assembly version, else 0.0.0.
 */
using System.Reflection;

namespace GardaNo.SDK.DotNet;

public static class GardaNoVersion
{
    public static string Current { get; } = ResolveCurrent();
    public const string Name = "dotnet";

    private static string ResolveCurrent()
    {
        var assembly = typeof(GardaNoVersion).Assembly;
        var configured = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        configured ??= assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var separator = configured.IndexOf('+', StringComparison.Ordinal);
        // Build metadata after '+' is dropped, so 1.4.0+abc123 becomes 1.4.0.
        return separator < 0 ? configured : configured[..separator];
    }
}
