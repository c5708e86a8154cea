/*
 * Mutable action that is persisted as JSON. The override, the effective mode and the one-time flag
 * are excluded from serialization, so they exist only at runtime.
 */
using System.Text.Json.Serialization;

namespace Talrelix.Core.Models;

public sealed class RewriteAction
{
	public Guid Id { get; set; }

	public string Name { get; set; } = string.Empty;

	public string Prompt { get; set; } = string.Empty;

	public RewriteActionType Type { get; set; }

	public SecurePasswordOptions? PasswordOptions { get; set; }

	public bool IsEnabled { get; set; } = true;

	public ActionExecutionMode ExecutionMode { get; set; }

	[JsonIgnore]
	public ActionExecutionMode? ExecutionModeOverride { get; set; }

	/// <summary>
	/// Uses the override when it is set, otherwise the stored mode.
	/// </summary>
	[JsonIgnore]
	public ActionExecutionMode EffectiveExecutionMode => ExecutionModeOverride ?? ExecutionMode;

	public string? IconKey { get; set; }

	public int Order { get; set; }

	[JsonIgnore]
	public bool IsOneTimePrompt { get; set; }
}
