/*
 * Shows the onboarding window only when the text selection service also implements
 * ITextSelectionPermissionSettings and reports the permission as not granted. Returns true exactly
 * when the window was shown.
 */
using Talrelix.Core.Abstractions;

namespace Talrelix.Desktop.Services;

/// <summary>Shows the text selection permission onboarding while the platform has not granted it.</summary>
public sealed class TextSelectionPermissionCoordinator
{
    private readonly ITextSelectionService _textSelectionService;
    private readonly IWindowManager _windowManager;

    public TextSelectionPermissionCoordinator(ITextSelectionService textSelectionService, IWindowManager windowManager)
    {
        _textSelectionService = textSelectionService;
        _windowManager = windowManager;
    }

    public bool CheckAndShowIfRequired()
    {
        // A service without that interface is treated as needing no permission.
        if (_textSelectionService is not ITextSelectionPermissionSettings settings
            || settings.IsPermissionGranted())
        {
            return false;
        }

        _windowManager.ShowTextSelectionPermissionOnboarding();
        return true;
    }
}
