/*
 * Declares bool-returning check, request and settings-opening calls for selection permission.
 */
namespace Talrelix.Core.Abstractions;

public interface ITextSelectionPermissionSettings
{
    bool IsPermissionGranted();

    bool RequestPermission();

    bool OpenPermissionSettings();
}
