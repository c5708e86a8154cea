using System.Net.Http;
using System.Net.Http.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Fetches the update manifest of a store platform from the Talrelix Cloud API
/// (GET api/v1/app-updates/{platform}, platform "macos" or "windows").
/// </summary>
public sealed class HttpAppUpdateClient : IAppUpdateClient
{
    private readonly HttpClient _httpClient;

    public HttpAppUpdateClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<AppUpdateManifest> GetManifestAsync(
        AppUpdatePlatform platform,
        CancellationToken cancellationToken = default)
    {
        var path = "api/v1/app-updates/" + platform.ToString().ToLowerInvariant();
        return await _httpClient.GetFromJsonAsync<AppUpdateManifest>(path, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The application update manifest was empty.");
    }
}
