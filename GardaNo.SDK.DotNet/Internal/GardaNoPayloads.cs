namespace GardaNo.SDK.DotNet.Internal;

internal static class GardaNoPayloads
{
    internal static Dictionary<string, object?> Base(GardaNoCore core, DateTimeOffset? occurredAt = null) => new(StringComparer.Ordinal)
    {
        ["occurredAt"] = (occurredAt ?? DateTimeOffset.UtcNow).ToUniversalTime().ToString("O"),
        ["anonymousInstallationId"] = core.AnonymousInstallationId,
        ["appVersion"] = core.Settings.AppVersion,
        ["appBuildNumber"] = core.Settings.BuildNumber,
        ["platform"] = core.Settings.Platform,
        ["osVersion"] = core.Settings.OperatingSystemVersion,
        ["deviceModel"] = core.Settings.DeviceModel,
    };
}
