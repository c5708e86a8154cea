using System.Reflection;

namespace Talrelix.Desktop.Services;

/// <summary>Reads the version from the entry assembly's informational version.</summary>
public sealed class AssemblyApplicationVersionProvider : IApplicationVersionProvider
{
    public ApplicationVersionInfo GetVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var versionParts = assembly?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+', 2);
        var version = versionParts?[0]
            ?? assembly?.GetName().Version?.ToString(3)
            ?? string.Empty;
        var buildNumber = versionParts is { Length: 2 } ? versionParts[1] : null;
        return new ApplicationVersionInfo(version, buildNumber);
    }
}
