/*
 * Saves and loads rewrite actions as a versioned JSON document with camelCase property names and
 * enum strings. WriteAsync wraps the actions with the current format version, sorted by Order then
 * Id, and flushes the stream. ReadAsync rejects a null document, any other version and a null
 * actions list. It then passes the list to the validator, which may change it in place, and
 * returns that same list.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talrelix.Core.Models;
using Talrelix.Core.Validation;

namespace Talrelix.Core.Services;

public static class RewriteActionsFileSerializer
{
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// MaxDepth 16 limits nesting. The converter writes and reads enums as camelCase names rather
    /// than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static async Task WriteAsync(
        Stream destination,
        IReadOnlyCollection<RewriteAction> actions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(actions);

        if (!destination.CanWrite)
        {
            throw new ArgumentException("The destination stream must be writable.", nameof(destination));
        }

        RewriteActionsFile document = new()
        {
            FormatVersion = CurrentFormatVersion,
            Actions = actions.OrderBy(action => action.Order).ThenBy(action => action.Id).ToList()
        };

        await JsonSerializer.SerializeAsync(destination, document, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        // Flushing makes buffered bytes reach the stream before the task completes. The caller
        // still owns the stream and must close it.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<List<RewriteAction>> ReadAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (!source.CanRead)
        {
            throw new ArgumentException("The source stream must be readable.", nameof(source));
        }

        RewriteActionsFile? document = await JsonSerializer.DeserializeAsync<RewriteActionsFile>(
                source,
                SerializerOptions,
                cancellationToken)
            .ConfigureAwait(false);

        // Deserialization gives null when the JSON is the literal null.
        if (document is null)
        {
            throw new InvalidDataException("The file does not contain a Talrelix actions document.");
        }

        if (document.FormatVersion != CurrentFormatVersion)
        {
            throw new NotSupportedException(
                $"Unsupported Talrelix actions format version '{document.FormatVersion}'.");
        }

        // An explicit null actions value overrides the empty default from the initializer.
        if (document.Actions is null)
        {
            throw new InvalidDataException("The Talrelix actions document has no actions collection.");
        }

        RewriteSettingsValidator.ValidateAndNormalizeActions(document.Actions);
        return document.Actions;
    }

    private sealed class RewriteActionsFile
    {
        public int FormatVersion { get; set; }
        /// <summary>
        /// A missing actions property therefore reads as an empty list instead of failing.
        /// </summary>
        public List<RewriteAction> Actions { get; set; } = [];
    }
}
