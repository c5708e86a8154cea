/*
 * Exercises the settings validator three ways: on one settings object full of untidy values, on a
 * baseline corrupted one way per case, and on the shortcut validator alone; each failure is
 * expected as a SettingsValidationException.
 */
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Core.Validation;

namespace Talrelix.Core.Tests;

public sealed class SettingsValidationTests
{
    [Fact]
    public void SettingsAreNormalized()
    {
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        var settings = new RewriteSettings
        {
            General = null!,
            AiProvider = new AiProviderSettings { ProviderId = " OpenAI ", Model = " gpt-5 " },
            Actions =
            [
                new RewriteAction { Id = first, Name = " Password ", Type = RewriteActionType.SecurePassword, Order = 7, Prompt = "x", ExecutionMode = ActionExecutionMode.ShowResponse, PasswordOptions = new SecurePasswordOptions { SpecialCharacters = "..-" } },
                new RewriteAction { Id = second, Name = "Fix", Prompt = " Fix it ", Order = 3 }
            ],
            KeyboardShortcut = new KeyboardShortcut { Modifiers = ShortcutModifiers.Control | ShortcutModifiers.Shift, Key = " k " }
        };

        // Traced: the actions with Order 7 and 3 are sorted to second, first and renumbered 0 and
        // 1, and the provider id " OpenAI " is trimmed and lower-cased to "openai". The trimmed
        // model is stored in the configuration under that id.
        RewriteSettingsValidator.ValidateAndNormalize(settings);

        Assert.NotNull(settings.General);
        Assert.Equal("openai", settings.AiProvider.ProviderId);
        Assert.Equal("gpt-5", settings.AiProvider.Configurations["openai"].Model);
        Assert.Equal([second, first], settings.Actions.Select(action => action.Id));
        Assert.Equal([0, 1], settings.Actions.Select(action => action.Order));
        Assert.Equal("Fix it", settings.Actions[0].Prompt);
        // The password action is expected to lose its prompt "x" and to switch from ShowResponse
        // to GenerateAndInsert. Its "..-" collapses to ".-" by dropping the repeated dot.
        var password = settings.Actions[1];
        Assert.Equal(("Password", "", ActionExecutionMode.GenerateAndInsert, ".-"),
            (password.Name, password.Prompt, password.ExecutionMode, password.PasswordOptions!.SpecialCharacters));
        Assert.Equal("K", settings.KeyboardShortcut.Key);
    }

    /// <summary>
    /// Each entry breaks one rule: a schema version of 2, an ftp endpoint, an empty action id, a
    /// blank name, a blank prompt, two actions sharing one id, or a password length of 8.
    /// </summary>
    public static TheoryData<Action<RewriteSettings>> InvalidSettings => new()
    {
        settings => settings.SchemaVersion = 2,
        settings => settings.AiProvider.Endpoint = new Uri("ftp://localhost/"),
        settings => settings.Actions.Add(new RewriteAction { Id = Guid.Empty, Name = "A", Prompt = "p" }),
        settings => settings.Actions.Add(new RewriteAction { Id = Guid.NewGuid(), Name = " ", Prompt = "p" }),
        settings => settings.Actions.Add(new RewriteAction { Id = Guid.NewGuid(), Name = "A", Prompt = " " }),
        settings =>
        {
            var id = Guid.NewGuid();
            settings.Actions.Add(new RewriteAction { Id = id, Name = "A", Prompt = "p" });
            settings.Actions.Add(new RewriteAction { Id = id, Name = "B", Prompt = "p" });
        },
        settings => settings.Actions.Add(new RewriteAction { Id = Guid.NewGuid(), Name = "A", Type = RewriteActionType.SecurePassword, PasswordOptions = new SecurePasswordOptions { Length = 8 } }),
    };

    [Theory]
    [MemberData(nameof(InvalidSettings))]
    public void InvalidSettingsAreRejected(Action<RewriteSettings> corrupt)
    {
        // The baseline shortcut has both a modifier and a key, so the shortcut is not what each
        // case sets out to break.
        var settings = new RewriteSettings { KeyboardShortcut = new KeyboardShortcut { Modifiers = ShortcutModifiers.Control, Key = "K" } };
        corrupt(settings);

        Assert.Throws<SettingsValidationException>(() => RewriteSettingsValidator.ValidateAndNormalize(settings));
    }

    /// <summary>
    /// Shift alone, Control combined with bit 16, and a blank key are each refused, and the
    /// exception message is checked not to contain "Validation_".
    /// </summary>
    [Theory]
    [InlineData(ShortcutModifiers.Shift, "A")]
    [InlineData((ShortcutModifiers)16 | ShortcutModifiers.Control, "A")]
    [InlineData(ShortcutModifiers.Control, "  ")]
    public void UnusableShortcutsAreRejected(ShortcutModifiers modifiers, string key)
    {
        var exception = Assert.Throws<SettingsValidationException>(() =>
            KeyboardShortcutValidator.ValidateAndNormalize(new KeyboardShortcut { Modifiers = modifiers, Key = key }));
        Assert.DoesNotContain("Validation_", exception.Message);
    }
}
