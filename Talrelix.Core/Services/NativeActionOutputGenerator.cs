/*
 * Makes output for the action types handled without the AI service: a hyphenated GUID or a random
 * password. Every random choice comes from RandomNumberGenerator. A password first takes one
 * uppercase letter, one lowercase letter, one digit and one special character. The rest is filled
 * from the combined pool, and then everything is shuffled so the guaranteed characters have no
 * fixed positions. TryValidatePasswordOptions is also called by the settings validator, so saved
 * options and generation follow the same limits.
 */
using System.Security.Cryptography;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Core.Services;

public static class NativeActionOutputGenerator
{
    public const int MinimumPasswordLength = 16;

    public const int MaximumPasswordLength = 256;

    public const string DefaultSpecialCharacters = "._-@%+=";

    public const string DockerSafeSpecialCharacters = DefaultSpecialCharacters;

    private const string UppercaseCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string LowercaseCharacters = "abcdefghijklmnopqrstuvwxyz";
    private const string DigitCharacters = "0123456789";

    public static string Generate(RewriteAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        return action.Type switch
        {
            RewriteActionType.SecurePassword => GenerateSecurePassword(
                action.PasswordOptions ?? new SecurePasswordOptions()),
            RewriteActionType.Guid => Guid.NewGuid().ToString("D"),
            _ => throw new ArgumentException("Only native action types can be generated locally.", nameof(action))
        };
    }

    public static string GenerateSecurePassword(SecurePasswordOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!TryValidatePasswordOptions(options, out var validationError))
        {
            throw new ArgumentException(validationError, nameof(options));
        }

        // Removing repeats keeps the pool even. Otherwise "@@@." would make "@" three times as
        // likely as ".".
        var distinctSpecialCharacters = new string(options.SpecialCharacters.Distinct().ToArray());
        var allCharacters = UppercaseCharacters + LowercaseCharacters + DigitCharacters + distinctSpecialCharacters;
        var output = new char[options.Length];

        // Validation ensures a length of at least 16, so positions 0 to 3 always exist.
        output[0] = PickRandom(UppercaseCharacters);
        output[1] = PickRandom(LowercaseCharacters);
        output[2] = PickRandom(DigitCharacters);
        output[3] = PickRandom(distinctSpecialCharacters);

        for (var index = 4; index < output.Length; index++)
        {
            output[index] = PickRandom(allCharacters);
        }

        Shuffle(output);
        return new string(output);
    }

    public static bool TryValidatePasswordOptions(SecurePasswordOptions options, out string? validationError)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Lengths from 16 to 256 inclusive are accepted.
        if (options.Length is < MinimumPasswordLength or > MaximumPasswordLength)
        {
            validationError = AppLocalizer.Format(
                "Validation_PasswordLength",
                MinimumPasswordLength,
                MaximumPasswordLength);
            return false;
        }

        if (string.IsNullOrEmpty(options.SpecialCharacters))
        {
            validationError = AppLocalizer.Get("Validation_SpecialCharacterRequired");
            return false;
        }

        // Every special character must come from the default set, so "#" is rejected.
        if (options.SpecialCharacters.Any(character => !DefaultSpecialCharacters.Contains(character)))
        {
            validationError = AppLocalizer.Format("Validation_InvalidSpecialCharacters", DefaultSpecialCharacters);
            return false;
        }

        validationError = null;
        return true;
    }

    private static char PickRandom(string characters)
    {
        return characters[RandomNumberGenerator.GetInt32(characters.Length)];
    }

    /// <summary>
    /// Fisher–Yates shuffle: each step swaps a position with a random position from 0 up to and
    /// including itself.
    /// </summary>
    private static void Shuffle(Span<char> characters)
    {
        for (var index = characters.Length - 1; index > 0; index--)
        {
            var swapIndex = RandomNumberGenerator.GetInt32(index + 1);
            (characters[index], characters[swapIndex]) = (characters[swapIndex], characters[index]);
        }
    }
}
