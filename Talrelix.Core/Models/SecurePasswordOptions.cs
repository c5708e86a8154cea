/*
 * Password generation options defaulting to 24 characters and a fixed special-character set.
 */
namespace Talrelix.Core.Models;

public sealed class SecurePasswordOptions
{
	public const string DefaultSpecialCharacters = "._-@%+=";

	public int Length { get; set; } = 24;

	public string SpecialCharacters { get; set; } = DefaultSpecialCharacters;
}
