/*
 * Root settings object with a schema version, where a newly constructed instance has every section
 * populated with defaults.
 */
namespace Talrelix.Core.Models;

public sealed class RewriteSettings
{
	public const int CurrentSchemaVersion = 1;

	public int SchemaVersion { get; set; } = CurrentSchemaVersion;

	public GeneralSettings General { get; set; } = new();

	public AiProviderSettings AiProvider { get; set; } = new();

	public List<RewriteAction> Actions { get; set; } = [];

	public KeyboardShortcut KeyboardShortcut { get; set; } = new();
}
