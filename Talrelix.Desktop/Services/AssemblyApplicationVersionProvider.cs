using System.Reflection;

namespace Talrelix.Desktop.Services;

/// <summary>Reads the version from the entry assembly's informational version.</summary>
public sealed class AssemblyApplicationVersionProvider : IApplicationVersionProvider
{
    public ApplicationVersionInfo GetVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var informationalVersion = assembly?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+', 2);
        var version = informationalVersion?[0]
            ?? assembly?.GetName().Version?.ToString(3)
            ?? string.Empty;
        var buildNumber = informationalVersion is { Length: 2 } ? informationalVersion[1] : null;
        return new ApplicationVersionInfo(version, buildNumber);
    }
}
