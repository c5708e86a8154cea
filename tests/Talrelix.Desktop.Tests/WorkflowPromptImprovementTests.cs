/*
 * Runs the action editor's prompt improvement against a real PromptImprovementService and an
 * lm-studio provider. Settings live in a JSON store in a temporary folder, and LocalAiServer
 * replies from a queue. The first test receives questions, answers them, gets a suggestion and
 * checks the follow-up request text. The theory checks three failures: an answer with neither a
 * prompt nor questions, an HTTP 500, and a saved provider that has no implementation. Each must
 * leave the prompt untouched and show a message.
 */
using System.Text.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;
using Talrelix.Core.Services;
using Talrelix.Desktop.Services;
using Talrelix.Desktop.ViewModels;
using Talrelix.Infrastructure.Persistence;
using Talrelix.Providers.OpenAI;

namespace Talrelix.Desktop.Tests;

/// <summary>The action editor's "Improve with AI" through the prompt improvement service and the active provider.</summary>
public sealed class WorkflowPromptImprovementTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder and server, and Dispose releases both.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("talrelix-improve-").FullName;
    private readonly LocalAiServer _server = new();

    [Fact]
    public async Task Improvement_asks_questions_then_returns_the_improved_prompt()
    {
        var editor = new ActionEditorViewModel(null, await CreateServiceAsync("lm-studio")) { Prompt = "make nicer" };
        // Two answers are queued and used in order. The first holds questions only. The second
        // holds the improved prompt inside a json code fence, which the service must still read.
        _server.Respond(200, """{"output_text":"{\"improvedPrompt\":null,\"clarificationQuestions\":[\"Who reads it?\",\"Which tone?\"]}"}""");
        _server.Respond(200, """{"output_text":"```json\n{\"improvedPrompt\":\"Rewrite the text politely for colleagues.\",\"clarificationQuestions\":[]}\n```"}""");

        await editor.ImprovePromptAsync();

        Assert.Equal(["Who reads it?", "Which tone?"], editor.ClarificationQuestions);
        Assert.Null(editor.PromptSuggestion);

        editor.ClarificationAnswers = "Colleagues, polite.";
        await editor.ContinuePromptImprovementAsync();

        // Once the suggestion arrives, the questions are cleared.
        Assert.Empty(editor.ClarificationQuestions);
        Assert.Equal("Rewrite the text politely for colleagues.", editor.PromptSuggestion);
        // Bodies[1] is the second request, the one sent after the answers.
        var followUp = JsonDocument.Parse(_server.Bodies[1]).RootElement.GetProperty("input").GetString();
        Assert.Contains("INSTRUCTION:\nmake nicer", followUp);
        Assert.Contains("Who reads it?\nWhich tone?", followUp);
        Assert.Contains("ANSWERS:\nColleagues, polite.", followUp);
    }

    [Theory]
    [InlineData("lm-studio", 200, """{"output_text":"{\"improvedPrompt\":null,\"clarificationQuestions\":[]}"}""")]
    [InlineData("lm-studio", 500, """{"error":{"message":"Server overloaded."}}""")]
    [InlineData("openai", 200, """{"output_text":"unused"}""")]
    public async Task Improvement_failure_leaves_the_prompt_and_shows_why(string providerId, int status, string answer)
    {
        var editor = new ActionEditorViewModel(null, await CreateServiceAsync(providerId)) { Prompt = "make nicer" };
        // In the openai case the queued answer is labelled unused, because that provider has no
        // implementation in this service.
        _server.Respond(status, answer);

        await editor.ImprovePromptAsync();

        Assert.Equal("make nicer", editor.Prompt);
        Assert.Null(editor.PromptSuggestion);
        Assert.Empty(editor.ClarificationQuestions);
        // Each failure must show some explanation text.
        Assert.False(string.IsNullOrWhiteSpace(editor.ImprovementMessage));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private async Task<IPromptImprovementService> CreateServiceAsync(string providerId)
    {
        var settingsStore = new JsonSettingsStore(
            new TempPaths(_directory),
            new DefaultSettingsProvider(new KeyboardShortcut { Modifiers = ShortcutModifiers.Control, Key = "R" }));
        var settings = await settingsStore.LoadAsync();
        settings.AiProvider.ProviderId = providerId;
        settings.AiProvider.Model = "local-model";
        settings.AiProvider.Endpoint = new Uri(_server.BaseAddress, "v1/");
        settings.AiProvider.Configurations.Clear();
        // The provider id, model and an endpoint on the local server's v1 path are saved before
        // the service reads the settings.
        await settingsStore.SaveAsync(settings);

        // Only LM Studio is offered, so a saved provider without an implementation is refused.
        IAiProvider[] providers = [new LmStudioProvider(new HttpClient(), settingsStore)];
        return new PromptImprovementService(settingsStore, providers);
    }

    private sealed class TempPaths(string directory) : IAppPaths
    {
        public string SettingsDirectory { get; } = directory;
    }
}
