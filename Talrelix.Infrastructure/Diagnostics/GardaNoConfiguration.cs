/*
 * Fills GardaNoOptions with the endpoint, public key, app version, build number and a network
 * timeout. The packaged endpoint is chosen from the "TalrelixBuildEnvironment" assembly metadata.
 * An exact "IN" selects integration, and any other value, or none, selects production. The
 * TALRELIX_GARDANO_URL environment variable can then replace only the base URL, while the packaged
 * public key stays in place.
 */
using GardaNo.SDK.DotNet;
using System.Reflection;

namespace Talrelix.Infrastructure.Diagnostics;

internal sealed record GardaNoEndpoint(Uri BaseUrl, string PublicApiKey);

internal static class GardaNoConfiguration
{
    private static readonly GardaNoEndpoint IntegrationEndpoint = new(
        new Uri("https://hub-integration.example", UriKind.Absolute),
        "YOUR_INTEGRATION_PUBLIC_API_KEY");

    private static readonly GardaNoEndpoint ProductionEndpoint = new(
        new Uri("https://hub.example", UriKind.Absolute),
        "YOUR_PRODUCTION_PUBLIC_API_KEY");

    public static void Configure(
        GardaNoOptions options,
        string? appVersion = null,
        string? buildNumber = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        ApplyEndpoint(options, ResolvePackagedEndpoint(GetBuildEnvironment()));
        // Only a value that parses as an absolute URI takes effect. An unset or relative value
        // leaves the packaged URL unchanged.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("TALRELIX_GARDANO_URL"), UriKind.Absolute, out var overrideUrl))
        {
            options.BaseUrl = overrideUrl;
        }

        // Blank or whitespace-only arguments become null, so the version falls back to
        // ApplicationMetadata.Version while the build number stays null.
        options.Settings.AppVersion = NormalizeOptional(appVersion) ?? ApplicationMetadata.Version;
        options.Settings.BuildNumber = NormalizeOptional(buildNumber);
        options.Settings.NetworkTimeout = TimeSpan.FromSeconds(10);
    }

    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Matching is ordinal, so "in" or " IN" still resolves to production.
    /// </summary>
    internal static GardaNoEndpoint ResolvePackagedEndpoint(string? environment)
        => string.Equals(environment, "IN", StringComparison.Ordinal)
            ? IntegrationEndpoint
            : ProductionEndpoint;

    private static string? GetBuildEnvironment()
        => typeof(GardaNoConfiguration).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                "TalrelixBuildEnvironment",
                StringComparison.Ordinal))?
            .Value;

    private static void ApplyEndpoint(GardaNoOptions options, GardaNoEndpoint endpoint)
    {
        options.BaseUrl = endpoint.BaseUrl;
        options.AppKey = "rewrite";
        options.PublicApiKey = endpoint.PublicApiKey;
    }
}
