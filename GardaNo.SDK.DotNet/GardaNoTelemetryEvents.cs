namespace GardaNo.SDK.DotNet;

/// <summary>
/// Well-known telemetry event names supported by GardaNo.
/// </summary>
public static class GardaNoTelemetryEvents
{
    /// <summary>The application start event name.</summary>
    public const string AppStarted = "app_started";

    /// <summary>The application device information event name.</summary>
    public const string AppDeviceInfo = "app_device_info";

    /// <summary>The application foreground event name.</summary>
    public const string AppForegrounded = "app_foregrounded";

    /// <summary>The application background event name.</summary>
    public const string AppBackgrounded = "app_backgrounded";

    /// <summary>The application closed event name.</summary>
    public const string AppClosed = "app_closed";

    /// <summary>The log event name.</summary>
    public const string Log = "sdk_log";
}
