/*
 * Represents an editor outcome: either a saved action, or a deletion that carries a null action.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.ViewModels;

public sealed record ActionEditorResult(RewriteAction? Action, bool IsDeleted)
{
    public static ActionEditorResult Saved(RewriteAction action) => new(action, IsDeleted: false);
    /// <summary>
    /// Returns the same shared instance on each access.
    /// </summary>
    public static ActionEditorResult Deleted { get; } = new(null, IsDeleted: true);
}
