// Stands in for the OpenAI API (routes under openai/v1/, bearer key checked) and an LM Studio server
// (routes under v1/, no key), which can't be had here.
//
// Started with: --models NAME[,NAME...] (or STANDIN_AI_MODELS) lists the models both answer for;
// --openai-key KEY (or STANDIN_OPENAI_API_KEY) is the only bearer key OpenAI routes accept (none set:
// every OpenAI call is refused with 401).
//
// POST .../v1/responses computes its answer from the request's "instructions" and "input":
// - instructions that ask for "clarificationQuestions" (prompt improvement) get JSON back: when the
//   INSTRUCTION section of the input has fewer than four words and no ANSWERS section, two questions
//   that quote it; otherwise an improved prompt made of the instruction, the answers, and a closing
//   rule to keep the meaning and language of the text;
// - otherwise the first paragraph of the instructions (the action's prompt) picks a transformation of
//   the input: "upper" -> upper case, "lower" -> lower case, "reverse" -> words in reverse order;
//   for a generation request (no selected text) the prompt itself, tidied, is the generated text;
//   anything else tidies the input: whitespace collapsed, each sentence capitalized, final period.
// GET .../v1/models lists the models; GET .../v1/models/{id} answers the model or 404.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talrelix.StandInServer;

internal static class AiProvidersRoutes
{
    private const string GenerationInput = "Generate the requested text now.";

    public static void MapAiProviders(this WebApplication app, string[] args)
    {
        var models = (ReadOption(args, "--models") ?? Environment.GetEnvironmentVariable("STANDIN_AI_MODELS") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var openAiKey = ReadOption(args, "--openai-key") ?? Environment.GetEnvironmentVariable("STANDIN_OPENAI_API_KEY");

        MapApi(app.MapGroup("openai/v1"), models, openAiKey, requireKey: true);
        MapApi(app.MapGroup("v1"), models, null, requireKey: false);
    }

    private static void MapApi(RouteGroupBuilder api, string[] models, string? key, bool requireKey)
    {
        if (requireKey)
        {
            api.AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                return !string.IsNullOrEmpty(key) && header == "Bearer " + key
                    ? await next(context)
                    : Error(StatusCodes.Status401Unauthorized, "Incorrect API key provided.");
            });
        }

        api.MapGet("models", () => Results.Json(new
        {
            @object = "list",
            data = models.Select(Model).ToArray()
        }));

        api.MapGet("models/{id}", (string id) => models.Contains(id, StringComparer.Ordinal)
            ? Results.Json(Model(id))
            : Error(StatusCodes.Status404NotFound, $"The model '{id}' does not exist."));

        api.MapPost("responses", async (HttpRequest request) =>
        {
            JsonNode? body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                return Error(StatusCodes.Status400BadRequest, "The request body is not valid JSON.");
            }

            var model = body?["model"]?.GetValue<string>();
            var instructions = body?["instructions"]?.GetValue<string>() ?? string.Empty;
            var input = body?["input"]?.GetValue<string>() ?? string.Empty;
            if (model is null || !models.Contains(model, StringComparer.Ordinal))
            {
                return Error(StatusCodes.Status404NotFound, $"The model '{model}' does not exist.");
            }

            if (string.IsNullOrWhiteSpace(instructions) || string.IsNullOrWhiteSpace(input))
            {
                return Error(StatusCodes.Status400BadRequest, "Both instructions and input are required.");
            }

            var text = Compute(instructions, input);
            Console.WriteLine($"[ai] {request.Path} model={model} -> {text.Length} characters");
            return Results.Json(new
            {
                id = "resp_" + Guid.NewGuid().ToString("N"),
                @object = "response",
                model,
                output = new[]
                {
                    new
                    {
                        type = "message",
                        role = "assistant",
                        content = new[] { new { type = "output_text", text } }
                    }
                },
                output_text = text
            });
        });
    }

    private static string Compute(string instructions, string input)
    {
        if (instructions.Contains("clarificationQuestions", StringComparison.Ordinal))
        {
            return ImprovePrompt(input);
        }

        var prompt = instructions.Split("\n\n", 2)[0].Trim();
        if (input.Trim() == GenerationInput)
        {
            return Tidy(prompt);
        }

        if (prompt.Contains("upper", StringComparison.OrdinalIgnoreCase))
        {
            return input.ToUpper(CultureInfo.InvariantCulture);
        }

        if (prompt.Contains("lower", StringComparison.OrdinalIgnoreCase))
        {
            return input.ToLower(CultureInfo.InvariantCulture);
        }

        if (prompt.Contains("reverse", StringComparison.OrdinalIgnoreCase))
        {
            return string.Join(' ', input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Reverse());
        }

        return Tidy(input);
    }

    private static string ImprovePrompt(string input)
    {
        var instruction = Section(input, "INSTRUCTION:");
        var answers = Section(input, "ANSWERS:");
        if (answers.Length == 0 && instruction.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length < 4)
        {
            return JsonSerializer.Serialize(new
            {
                improvedPrompt = (string?)null,
                clarificationQuestions = new[]
                {
                    $"Who will read the text produced by \"{instruction}\"?",
                    $"Which tone and length should \"{instruction}\" aim for?"
                }
            });
        }

        var improved = new StringBuilder(Tidy(instruction));
        if (answers.Length > 0)
        {
            improved.Append(' ').Append(Tidy(answers));
        }

        improved.Append(" Keep the meaning and the language of the original text.");
        return JsonSerializer.Serialize(new { improvedPrompt = improved.ToString(), clarificationQuestions = Array.Empty<string>() });
    }

    private static string Section(string input, string label)
    {
        var start = input.IndexOf(label, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        var text = input[(start + label.Length)..];
        var end = text.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? text : text[..end]).Trim();
    }

    private static string Tidy(string text)
    {
        var collapsed = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var builder = new StringBuilder(collapsed.Length + 1);
        var startOfSentence = true;
        foreach (var character in collapsed)
        {
            builder.Append(startOfSentence && char.IsLetter(character) ? char.ToUpperInvariant(character) : character);
            if (char.IsLetterOrDigit(character))
            {
                startOfSentence = false;
            }
            else if (character is '.' or '!' or '?')
            {
                startOfSentence = true;
            }
        }

        if (builder.Length > 0 && builder[^1] is not ('.' or '!' or '?'))
        {
            builder.Append('.');
        }

        return builder.ToString();
    }

    private static object Model(string id) => new { id, @object = "model", owned_by = "stand-in" };

    private static IResult Error(int statusCode, string message) =>
        Results.Json(new { error = new { message } }, statusCode: statusCode);

    private static string? ReadOption(string[] args, string name)
    {
        for (var index = 0; index < args.Length; index++)
        {
            if (args[index] == name && index + 1 < args.Length)
            {
                return args[index + 1];
            }

            if (args[index].StartsWith(name + "=", StringComparison.Ordinal))
            {
                return args[index][(name.Length + 1)..];
            }
        }

        return null;
    }
}
