/*
 * Builds the application window icon from a bundled asset, choosing the .ico file on Windows and
 * the .png file elsewhere.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Talrelix.Desktop.Services;

public static class AppIconFactory
{
    /// <summary>
    /// The platform check runs once, when the type is initialised, so every Create call uses the
    /// same asset.
    /// </summary>
    private static readonly Uri IconUri = new(
        OperatingSystem.IsWindows()
            ? "avares://Talrelix.Desktop/Assets/Talrelix.ico"
            : "avares://Talrelix.Desktop/Assets/Talrelix.png");

    public static WindowIcon Create()
    {
        // Each call opens the asset afresh and disposes the stream once the icon has been
        // constructed from it.
        using var stream = AssetLoader.Open(IconUri);
        return new WindowIcon(stream);
    }
}
