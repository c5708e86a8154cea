/*
 * Checks the local action generator: password output follows the requested length and
 * special-character set, invalid password options are refused by both the validating and the
 * generating entry point, a Guid action yields a GUID, and an AI action is not produced locally.
 */
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Core.Tests;

public sealed class NativeActionOutputGeneratorTests
{
    [Fact]
    public void SecurePasswordHonoursLengthAndSpecialCharacters()
    {
        var password = NativeActionOutputGenerator.Generate(new RewriteAction
        {
            Type = RewriteActionType.SecurePassword,
            PasswordOptions = new SecurePasswordOptions { Length = 40, SpecialCharacters = "@" }
        });

        Assert.Equal(40, password.Length);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains('@', password);
        // With Length 40 and "@" as the only special character, every character must be an ASCII
        // letter, an ASCII digit or '@', and each of the four classes must appear at least once.
        Assert.All(password, character => Assert.True(char.IsAsciiLetterOrDigit(character) || character == '@'));
    }

    [Theory]
    [InlineData(15, "._-")]
    [InlineData(257, "._-")]
    [InlineData(24, "")]
    [InlineData(24, "#")]
    public void InvalidPasswordOptionsAreRejected(int length, string specialCharacters)
    {
        var options = new SecurePasswordOptions { Length = length, SpecialCharacters = specialCharacters };

        Assert.False(NativeActionOutputGenerator.TryValidatePasswordOptions(options, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Throws<ArgumentException>(() => NativeActionOutputGenerator.GenerateSecurePassword(options));
    }

    [Fact]
    public void GuidActionProducesAGuidAndAiActionsAreNotLocal()
    {
        var output = NativeActionOutputGenerator.Generate(new RewriteAction { Type = RewriteActionType.Guid });

        // Format "D" accepts only the hyphenated 8-4-4-4-12 form.
        Assert.True(Guid.TryParseExact(output, "D", out _));
        Assert.Throws<ArgumentException>(() => NativeActionOutputGenerator.Generate(new RewriteAction { Type = RewriteActionType.Ai }));
    }
}
