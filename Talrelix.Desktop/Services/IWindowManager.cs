/*
 * Declares the desktop app's window and dialog surface. Attach takes the Avalonia classic desktop
 * lifetime. The other members open settings, onboarding, the first-use guide, the popup, the
 * action editor, messages, confirmations, responses, the rating prompt and a processing view, or
 * close them. The async members return the user's outcome: a chosen RewriteAction, an
 * ActionEditorResult, or a bool from the guide or the confirmation. PreserveCustomPromptDraft and
 * ClearCustomPromptDraft act on the popup's custom prompt draft.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Talrelix.Core.Models;
using Talrelix.Desktop.ViewModels;

namespace Talrelix.Desktop.Services;

public interface IWindowManager
{
    void Attach(IClassicDesktopStyleApplicationLifetime desktopLifetime);
    void ShowSettings(string? sectionId = null);
    void ShowOnboarding();
    void ShowTextSelectionPermissionOnboarding();
    Task<bool> ShowFirstUseGuideIfRequiredAsync();
    void PreparePopup();
    Task<RewriteAction?> ShowPopupAsync(string? selectedText = null, DesktopPoint? popupAnchor = null, bool includeAllActions = false);
    void PreserveCustomPromptDraft();
    void ClearCustomPromptDraft();
    Task<ActionEditorResult?> ShowActionEditorAsync(RewriteAction? action = null);
    Task ShowMessageAsync(string title, string message, string? buttonText = null);
    Task<bool> ShowConfirmationAsync(string title, string message, string confirmText, string cancelText);
    void ShowResponse(string title, string responseText, string sourceDescription);
    Task ShowRatingPromptAsync(bool force = false);
    void ShowProcessing(string actionName, string sourceDescription);
    void HideProcessing();
    void Quit();
}
