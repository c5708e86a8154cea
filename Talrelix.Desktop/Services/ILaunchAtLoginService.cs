/*
 * Manages launching the app at login. IsSupported, ShouldEnableOnFirstRun and ShouldOfferUserOptIn
 * are capability flags. GetStatusAsync and SetEnabledAsync both return a LaunchAtLoginStatus,
 * which can be Unavailable, Disabled, Enabled or RequiresApproval. OpenSystemSettings is the
 * synchronous member.
 */
namespace Talrelix.Desktop.Services;

public interface ILaunchAtLoginService
{
    bool IsSupported { get; }

    bool ShouldEnableOnFirstRun { get; }

    bool ShouldOfferUserOptIn { get; }

    Task<LaunchAtLoginStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<LaunchAtLoginStatus> SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    void OpenSystemSettings();
}

public enum LaunchAtLoginStatus
{
    Unavailable,
    Disabled,
    Enabled,
    RequiresApproval
}
