/*
 * Supplies the application's version details as an ApplicationVersionInfo value.
 */
namespace Talrelix.Desktop.Services;

public interface IApplicationVersionProvider
{
    ApplicationVersionInfo GetVersion();
}
