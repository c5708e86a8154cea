/*
 * Builds flat popup rows: each wraps a rewrite action with a "#n" shortcut label and a command
 * that passes the action to a callback the caller supplies. A static helper maps an action's type
 * or execution mode to the localized text shown for it.
 */
using CommunityToolkit.Mvvm.Input;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Desktop.ViewModels;

/// <summary>
/// Decorates a model action with popup-only metadata (shortcut display, selection wiring) so we
/// never mutate the core list or private model state when building flat popup rows.
/// </summary>
public sealed class PopupActionItemViewModel : ViewModelBase
{
    public PopupActionItemViewModel(RewriteAction action, int shortcutNumber, Action<RewriteAction> select)
    {
        // Shortcut numbers start at 1: for 3 the label becomes "#3", and 0 throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(shortcutNumber, 1);
        Action = action;
        ShortcutLabel = $"#{shortcutNumber}";
        // The lambda captures this row's action, so running the command calls select with it.
        SelectCommand = new RelayCommand(() => select(action));
    }

    public RewriteAction Action { get; }

    public string Name => Action.Name;

    public string Summary => RewriteActionDisplay.GetSummary(Action);

    public string ShortcutLabel { get; }

    public IRelayCommand SelectCommand { get; }
}

internal static class RewriteActionDisplay
{
    public static string GetSummary(RewriteAction action)
    {
        // A password action shows its configured length, or 24 when PasswordOptions is null; types
        // not listed here show the localized prompt.
        return action.Type switch
        {
            RewriteActionType.SecurePassword => AppLocalizer.Format(
                "Action_PasswordSummary",
                action.PasswordOptions?.Length ?? 24),
            RewriteActionType.Guid => AppLocalizer.Get("Action_GuidSummary"),
            _ => RewriteActionExampleCatalog.GetLocalizedPrompt(action, null)
        };
    }

    public static string GetModeLabel(RewriteAction action)
    {
        // Any mode not listed here gets the insert-at-cursor label.
        return action.ExecutionMode switch
        {
            ActionExecutionMode.TransformSelection => AppLocalizer.Get("Action_ReplaceSelection"),
            ActionExecutionMode.GenerateAndInsert => AppLocalizer.Get("Action_InsertAtCursor"),
            ActionExecutionMode.GenerateAndCopy => AppLocalizer.Get("Action_CopyToClipboard"),
            ActionExecutionMode.ShowResponse => AppLocalizer.Get("Action_ShowResponse"),
            _ => AppLocalizer.Get("Action_InsertAtCursor")
        };
    }
}
