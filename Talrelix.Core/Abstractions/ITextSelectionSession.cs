/*
 * Declares a captured selection: its text, an optional popup anchor, and async ways to replace it,
 * insert text or copy text.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface ITextSelectionSession
{
    string Text { get; }

    DesktopPoint? PopupAnchor { get; }

    Task ReplaceAsync(string replacementText, CancellationToken cancellationToken = default);

    Task InsertAsync(string text, CancellationToken cancellationToken = default);

    Task CopyAsync(string text, CancellationToken cancellationToken = default);
}
