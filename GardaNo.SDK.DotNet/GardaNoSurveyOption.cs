/*
 * Pairs a survey option's key with the label shown for it.
 */
namespace GardaNo.SDK.DotNet;

public sealed record GardaNoSurveyOption(string Key, string Label);
