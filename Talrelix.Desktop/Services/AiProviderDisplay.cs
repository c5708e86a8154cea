/*
 * Turns stored AI provider ids into display text, mapping the known ids to readable names, null or
 * empty ids to a dash, and any other id to itself.
 */
namespace Talrelix.Desktop.Services;

public static class AiProviderDisplay
{
    public static string GetName(string providerId)
    {
        return providerId switch
        {
            "apple-intelligence" => "Apple Intelligence",
            "lm-studio" => "LM Studio",
            "openai" => "OpenAI",
            "talrelix-cloud" => "Talrelix Cloud",
            "" or null => "—",
            _ => providerId
        };
    }

    public static string Describe(string providerId, string? model)
    {
        var provider = GetName(providerId);
        // A null or whitespace model leaves only the provider name; otherwise the trimmed model is
        // appended, so ("lm-studio", " x ") gives "LM Studio · x".
        return string.IsNullOrWhiteSpace(model) ? provider : $"{provider} · {model.Trim()}";
    }
}
