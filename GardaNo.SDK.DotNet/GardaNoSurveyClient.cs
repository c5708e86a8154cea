/*
 * Sends one survey answer. It checks that the core is available, validates the fields, then
 * submits a JSON body built from the trimmed inputs plus installation and device details from the
 * core. It then maps the processor's outcome to a survey result. Exceptions are logged and turned
 * into a failed result instead of reaching the caller.
 */
using System.Linq;
using GardaNo.SDK.DotNet.Internal;

namespace GardaNo.SDK.DotNet;

public sealed class GardaNoSurveyClient
{
    private readonly GardaNoCore _core;
    private readonly GardaNoPendingProcessor _processor;

    internal GardaNoSurveyClient(GardaNoCore core, GardaNoPendingProcessor processor)
    {
        _core = core;
        _processor = processor;
    }

    public async Task<GardaNoSurveyResult> SendResponseAsync(
        string surveyKey,
        string question,
        IReadOnlyList<GardaNoSurveyOption> options,
        string selectedOptionKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // When the core is unavailable the answer is reported as failed, with no reason, and
            // nothing is stored for retry.
            if (!_core.Available) return GardaNoSurveyResult.Failed();
            var validationError = GardaNoInputValidation.ValidateSurvey(surveyKey, question, options, selectedOptionKey);
            if (validationError is not null) return GardaNoSurveyResult.Failed(validationError);
            var result = await _processor.SubmitJsonAsync("survey-responses", new Dictionary<string, object?>
            {
                ["surveyKey"] = surveyKey.Trim(), ["question"] = question.Trim(),
                ["options"] = options.Select(option => new { key = option.Key.Trim(), label = option.Label.Trim() }).ToArray(),
                ["selectedOptionKey"] = selectedOptionKey.Trim(), ["installationId"] = _core.AnonymousInstallationId,
                ["platform"] = _core.Settings.Platform, ["operatingSystemVersion"] = _core.Settings.OperatingSystemVersion,
                ["deviceModel"] = _core.Settings.DeviceModel, ["appVersion"] = _core.Settings.AppVersion, ["buildNumber"] = _core.Settings.BuildNumber,
            }, cancellationToken).ConfigureAwait(false);
            // A submission that was not sent now but was stored counts as queued; anything else is
            // a plain failure.
            return result.Sent ? GardaNoSurveyResult.SentNow : result.Queued ? GardaNoSurveyResult.QueuedForRetry() : GardaNoSurveyResult.Failed();
        }
        catch (Exception error)
        {
            GardaNoPlatformDefaults.Log("Survey response failed safely", error);
            return GardaNoSurveyResult.Failed();
        }
    }
}
