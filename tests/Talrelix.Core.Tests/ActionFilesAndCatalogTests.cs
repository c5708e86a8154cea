/*
 * Checks that RewriteActionsFileSerializer round-trips actions through a memory stream and refuses
 * another format version. It also checks that RewriteActionExampleCatalog's localized copies
 * replace the fields that still match one language's catalog text with another language's, while
 * keeping fields the user changed.
 */
using System.Text;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Core.Tests;

public sealed class ActionFilesAndCatalogTests
{
    [Fact]
    public async Task ExportedActionsImportBack()
    {
        RewriteAction[] actions =
        [
            new() { Id = Guid.NewGuid(), Name = "Shorten", Prompt = "Make it short", Order = 1, ExecutionMode = ActionExecutionMode.ShowResponse },
            new() { Id = Guid.NewGuid(), Name = "Password", Type = RewriteActionType.SecurePassword, PasswordOptions = new SecurePasswordOptions { Length = 32 }, Order = 0 }
        ];
        using var stream = new MemoryStream();

        await RewriteActionsFileSerializer.WriteAsync(stream, actions);
        // Rewinding is for ReadAsync; ToArray returns the whole buffer whatever the position.
        stream.Position = 0;
        var json = Encoding.UTF8.GetString(stream.ToArray());
        var imported = await RewriteActionsFileSerializer.ReadAsync(stream);

        // The execution mode is written as a camel-case string.
        Assert.Contains("\"showResponse\"", json);
        // The actions are written as Shorten then Password, but come back ordered by Order:
        // Password (0) before Shorten (1).
        Assert.Equal(["Password", "Shorten"], imported.Select(action => action.Name));
        Assert.Equal(32, imported[0].PasswordOptions!.Length);
        Assert.Equal((ActionExecutionMode.ShowResponse, "Make it short"), (imported[1].ExecutionMode, imported[1].Prompt));
    }

    [Fact]
    public async Task AnotherFormatVersionIsRefused()
    {
        // The file says formatVersion 2, which the reader does not accept.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"formatVersion\":2,\"actions\":[]}"));

        await Assert.ThrowsAsync<NotSupportedException>(() => RewriteActionsFileSerializer.ReadAsync(stream));
    }

    [Fact]
    public void UntouchedExamplesFollowTheLanguageAndEditedOnesStay()
    {
        var example = RewriteActionExampleCatalog.All.First(item => item.Type == RewriteActionType.Ai);
        var germanName = AppLocalizer.Get("Catalog_CorrectName", "de");
        var action = example.CreateAction(0);
        // The name and prompt are set to the German catalog text, so the action looks like an
        // untouched example in German.
        action.Name = germanName;
        action.Prompt = AppLocalizer.Get("Catalog_CorrectPrompt", "de");

        var french = RewriteActionExampleCatalog.CreateLocalizedCopy(action, "fr");
        // Only the name is edited, so the second copy keeps that name but still translates the
        // untouched prompt.
        action.Name = "My own name";
        var edited = RewriteActionExampleCatalog.CreateLocalizedCopy(action, "fr");

        // The German and French names must differ, or the French copy would pass without any
        // translation.
        Assert.NotEqual(germanName, AppLocalizer.Get("Catalog_CorrectName", "fr"));
        Assert.Equal(AppLocalizer.Get("Catalog_CorrectName", "fr"), french.Name);
        Assert.Equal(AppLocalizer.Get("Catalog_CorrectPrompt", "fr"), french.Prompt);
        Assert.Equal("My own name", edited.Name);
        Assert.Equal(AppLocalizer.Get("Catalog_CorrectPrompt", "fr"), edited.Prompt);
    }
}
