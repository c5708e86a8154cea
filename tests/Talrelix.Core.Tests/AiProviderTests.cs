/*
 * Runs OpenAiProvider and LmStudioProvider against a LocalHttpServer, with settings and secrets
 * kept in memory. The tests check the request each provider sends, how the reply text is read,
 * which message a failed call carries, that a missing stored key stops the call before any
 * request, and how LM Studio picks its model from the server's list.
 */
using System.Text.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Providers.OpenAI;

namespace Talrelix.Core.Tests;

public sealed class AiProviderTests
{
    /// <summary>
    /// The text comes in two output_text parts, and the expected result is "Hello", so the parts
    /// are joined in order.
    /// </summary>
    private const string ResponseWithText = """{"output":[{"content":[{"type":"output_text","text":"Hel"},{"type":"output_text","text":"lo"}]}]}""";

    [Fact]
    public async Task OpenAiSendsTheRequestAndReturnsTheText()
    {
        using var server = new LocalHttpServer(_ => (200, ResponseWithText));
        // SecretReference names the secret-store entry that holds the key, here "openai-key" with
        // the value "sk-test".
        var settings = new MemorySettingsStore(new RewriteSettings { AiProvider = new AiProviderSettings { ProviderId = "openai", Model = "gpt-5-mini", SecretReference = "openai-key" } });
        var secrets = new MemorySecretStore { ["openai-key"] = "sk-test" };
        using var provider = new OpenAiProvider(new HttpClient { BaseAddress = server.BaseAddress }, settings, secrets);

        var response = await provider.ProcessAsync(new AiRequest("helo", "Fix the spelling"), CancellationToken.None);

        Assert.Equal("Hello", response.ReplacementText);
        var request = Assert.Single(server.Requests);
        // The request goes to "/responses" under the client's BaseAddress, with the stored key as
        // a Bearer token.
        Assert.Equal(("POST", "/responses", "Bearer sk-test"), (request.Method, request.Path, request.Authorization));
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("gpt-5-mini", body.RootElement.GetProperty("model").GetString());
        Assert.Equal("helo", body.RootElement.GetProperty("input").GetString());
        // StartsWith allows for more text after the action's prompt in the instructions.
        Assert.StartsWith("Fix the spelling", body.RootElement.GetProperty("instructions").GetString());
        Assert.Equal("none", body.RootElement.GetProperty("reasoning").GetProperty("effort").GetString());
    }

    [Fact]
    public async Task OpenAiErrorsCarryTheServerMessageOrTheLocalizedStatus()
    {
        // Input containing "bad" gets a 401 with an error message. Any other input gets a 500 with
        // an empty object.
        using var server = new LocalHttpServer(request => request.Body.Contains("bad")
            ? (401, """{"error":{"message":"Incorrect API key"}}""")
            : (500, "{}"));
        var settings = new MemorySettingsStore(new RewriteSettings { AiProvider = new AiProviderSettings { ProviderId = "openai", Model = "gpt-4o", SecretReference = "k" } });
        using var provider = new OpenAiProvider(new HttpClient { BaseAddress = server.BaseAddress }, settings, new MemorySecretStore { ["k"] = "key" });

        var rejected = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ProcessAsync(new AiRequest("bad", "p"), CancellationToken.None));
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ProcessAsync(new AiRequest("text", "p"), CancellationToken.None));

        Assert.Equal("Incorrect API key", rejected.Message);
        // With no message in the body, the error falls back to the localized text with the
        // provider name and the status code, here "OpenAI" and 500.
        Assert.Equal(AppLocalizer.Format("Provider_HttpError", "OpenAI", 500), failed.Message);
    }

    [Fact]
    public async Task OpenAiWithoutAStoredKeyIsNotCalled()
    {
        using var server = new LocalHttpServer(_ => (200, ResponseWithText));
        var settings = new MemorySettingsStore(new RewriteSettings { AiProvider = new AiProviderSettings { ProviderId = "openai", Model = "gpt-4o", SecretReference = "k" } });
        // The secret store is empty, so the reference "k" finds no key.
        using var provider = new OpenAiProvider(new HttpClient { BaseAddress = server.BaseAddress }, settings, new MemorySecretStore());

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ProcessAsync(new AiRequest("x", "p"), CancellationToken.None));

        Assert.Equal(AppLocalizer.Format("Provider_CredentialMissing", "OpenAI"), exception.Message);
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData("""{"data":[{"id":" local-model "}]}""", null)]
    [InlineData("""{"data":[]}""", "Provider_LmStudioNoModel")]
    [InlineData("""{"data":[{"id":"a"},{"id":"b"}]}""", "Provider_LmStudioMultipleModels")]
    public async Task LmStudioDetectsTheModel(string models, string? errorKey)
    {
        // Model listing answers with the case's list. Other paths answer with a top-level
        // output_text, unlike the nested form OpenAI gets above.
        using var server = new LocalHttpServer(request => request.Path.EndsWith("/models") ? (200, models) : (200, """{"output_text":"done"}"""));
        // Only an Endpoint is set, with no SecretReference, and the HttpClient has no BaseAddress,
        // so the requests are built from the endpoint.
        var settings = new MemorySettingsStore(new RewriteSettings { AiProvider = new AiProviderSettings { ProviderId = "lm-studio", Endpoint = server.BaseAddress } });
        using var provider = new LmStudioProvider(new HttpClient(), settings);

        if (errorKey is null)
        {
            var response = await provider.ProcessAsync(new AiRequest("x", "p"), CancellationToken.None);
            Assert.Equal("done", response.ReplacementText);
            // The model list is fetched first, so the last request is the responses call. It goes
            // to "/v1/responses" and carries no Authorization header.
            var request = server.Requests.Last();
            Assert.Equal(("/v1/responses", null), (request.Path, request.Authorization));
            // The id " local-model " arrives trimmed as the model name.
            Assert.Equal("local-model", JsonDocument.Parse(request.Body).RootElement.GetProperty("model").GetString());
        }
        else
        {
            var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ProcessAsync(new AiRequest("x", "p"), CancellationToken.None));
            Assert.Equal(AppLocalizer.Get(errorKey), exception.Message);
        }
    }
}
