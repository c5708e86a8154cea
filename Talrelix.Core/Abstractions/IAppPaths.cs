/*
 * Supplies the directory where settings files are kept.
 */
namespace Talrelix.Core.Abstractions;

public interface IAppPaths
{
    string SettingsDirectory { get; }
}
