using System.IO;
using Talrelix.Core.Abstractions;

namespace Talrelix.Infrastructure.Persistence;

/// <summary>
/// Places Talrelix's per-user state in the current user's local application data folder.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public string SettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Talrelix");
}
