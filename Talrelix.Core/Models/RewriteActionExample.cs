/*
 * Immutable template that builds a fresh, enabled RewriteAction at a given order.
 */
namespace Talrelix.Core.Models;

public sealed record RewriteActionExample(
	Guid Id,
	string Name,
	string Prompt,
	ActionExecutionMode ExecutionMode,
	string? IconKey)
{
	public RewriteActionType Type { get; init; }

	public SecurePasswordOptions? PasswordOptions { get; init; }

	/// <summary>
	/// Non-AI types get an empty prompt and are forced to GenerateAndInsert. Password options are
	/// copied into a new instance, so the action does not share the template's object.
	/// </summary>
	public RewriteAction CreateAction(int order) => new()
	{
		Id = Id,
		Name = Name,
		Prompt = Type == RewriteActionType.Ai ? Prompt : string.Empty,
		Type = Type,
		PasswordOptions = PasswordOptions is null
			? null
			: new SecurePasswordOptions
			{
				Length = PasswordOptions.Length,
				SpecialCharacters = PasswordOptions.SpecialCharacters
			},
		ExecutionMode = Type == RewriteActionType.Ai ? ExecutionMode : ActionExecutionMode.GenerateAndInsert,
		IconKey = IconKey,
		IsEnabled = true,
		Order = order
	};
}
