using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoSettings
{
    public string? AppVersion { get; set; } = GardaNoPlatformDefaults.AppVersion();
    public string? BuildNumber { get; set; } = GardaNoPlatformDefaults.BuildNumber();
    public string Platform { get; set; } = GardaNoPlatformDefaults.Platform();
    public string OperatingSystemVersion { get; set; } = GardaNoPlatformDefaults.OperatingSystemVersion();
    public string DeviceModel { get; set; } = GardaNoPlatformDefaults.DeviceModel();
    public bool TelemetryEnabled { get; set; } = true;
    public bool RetryEnabled { get; set; } = true;
    public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan MaxRetryInterval { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan NetworkTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public long MaxPendingStorageBytes { get; set; } = 20 * 1024 * 1024;
    public TimeSpan MaxPendingItemAge { get; set; } = TimeSpan.FromDays(14);

    /// <summary>Folder holding the anonymous identity and the pending queue; by default one per app key under the local application data.</summary>
    public string? StorageDirectory { get; set; }
}
