namespace Talrelix.Desktop.Services;

public sealed record ApplicationVersionInfo(string Version, string? BuildNumber);
