// Stand-in for the operating system's cross-application text selection (UI Automation / Accessibility),
// which this build has not. The "selection" is the clipboard's text; replace, insert and copy put the
// result on the clipboard for the user to paste, which the completion message says. Where the platform
// would ask for a permission, the stand-in keeps one: not granted at first, granted by the permission
// window's buttons and remembered across starts in a file in the settings folder.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Stubs;

public sealed class StandInTextSelectionService(IAppPaths appPaths) : ITextSelectionService, ITextSelectionPermissionSettings
{
    private const string PermissionFileName = "text-selection-permission";
    private Window? _clipboardHost;

    public async Task<ITextSelectionSession?> CaptureAsync(CancellationToken cancellationToken = default)
    {
        if (!IsPermissionGranted())
        {
            throw new TextSelectionPermissionRequiredException(AppLocalizer.Get("Mac_AccessibilityRequiredTitle"));
        }

        var clipboard = GetClipboard();
        var text = await clipboard.TryGetTextAsync().ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        return string.IsNullOrEmpty(text) ? null : new ClipboardSelectionSession(clipboard, text);
    }

    public bool IsPermissionGranted() => File.Exists(PermissionFilePath);

    public bool RequestPermission()
    {
        Directory.CreateDirectory(appPaths.SettingsDirectory);
        File.WriteAllText(PermissionFilePath, "granted");
        return true;
    }

    public bool OpenPermissionSettings() => RequestPermission();

    private string PermissionFilePath => Path.Combine(appPaths.SettingsDirectory, PermissionFileName);

    private IClipboard GetClipboard()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && (desktop.MainWindow ?? desktop.Windows.FirstOrDefault())?.Clipboard is { } clipboard)
        {
            return clipboard;
        }

        // Avalonia reaches the clipboard through a top level; a window that is never shown lends its own.
        _clipboardHost ??= new Window();
        return _clipboardHost.Clipboard ?? throw new PlatformFeatureUnavailableException("Clipboard");
    }

    private sealed class ClipboardSelectionSession(IClipboard clipboard, string text)
        : ITextSelectionSession, IManualTextApplicationSession
    {
        public string Text { get; } = text;

        public DesktopPoint? PopupAnchor => null;

        public string CompletionMessage => AppLocalizer.Get("Selection_ResultOnClipboard");

        public Task ReplaceAsync(string replacementText, CancellationToken cancellationToken = default) =>
            clipboard.SetTextAsync(replacementText);

        public Task InsertAsync(string text, CancellationToken cancellationToken = default) =>
            clipboard.SetTextAsync(text);

        public Task CopyAsync(string text, CancellationToken cancellationToken = default) =>
            clipboard.SetTextAsync(text);
    }
}
