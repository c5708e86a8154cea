using System.Net.Http.Headers;

namespace GardaNo.SDK.DotNet.Internal;

internal static class GardaNoInputValidation
{
    internal static string? ValidateSurvey(string surveyKey, string question, IReadOnlyList<GardaNoSurveyOption> options, string selectedOptionKey)
    {
        if (string.IsNullOrWhiteSpace(surveyKey) || surveyKey.Trim().Length > 100) return "invalid_survey_key";
        if (string.IsNullOrWhiteSpace(question) || question.Trim().Length > 500) return "invalid_question";
        if (options is null || options.Count < 2 || options.Any(option => option is null
                || string.IsNullOrWhiteSpace(option.Key) || string.IsNullOrWhiteSpace(option.Label)))
            return "invalid_options";
        var keys = options.Select(option => option.Key.Trim()).ToArray();
        if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Length) return "duplicate_option_key";
        if (string.IsNullOrWhiteSpace(selectedOptionKey) || !keys.Contains(selectedOptionKey.Trim(), StringComparer.Ordinal))
            return "invalid_selected_option";
        return null;
    }

    internal static string? NormalizeMediaType(string? contentType)
    {
        if (!MediaTypeHeaderValue.TryParse(contentType?.Trim(), out var parsed) || parsed.MediaType is not { } mediaType) return null;
        var parts = mediaType.Split('/');
        return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0 ? mediaType.ToLowerInvariant() : null;
    }

    internal static bool IsValidFileName(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName)
        && fileName.Length <= 255
        && fileName is not "." and not ".."
        && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && fileName.IndexOfAny(['/', '\\', ':']) < 0;
}
