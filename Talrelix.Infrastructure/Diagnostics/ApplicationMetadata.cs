/*
 * Reports the entry assembly's version: the informational version with any "+" suffix removed,
 * else the three-part assembly version, else "Unknown".
 */
using System.Reflection;

namespace Talrelix.Infrastructure.Diagnostics;

internal static class ApplicationMetadata
{
    public static string Version =>
        Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+', 2)[0]
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
        ?? "Unknown";
}
