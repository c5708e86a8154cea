/*
 * Client for a cloud HTTP API that manages an installation credential, account sign-in, a commerce
 * catalog and checkout, Store entitlement claims, quota status and AI text rewrites. Every public
 * call goes through SendAuthorizedAsync. It gets a session from EnsureInstallationAsync, which
 * looks in memory first, then in the secret store, and otherwise POSTs to create an installation.
 * It sends that session as a bearer token and, on a 401, clears the stored credential and tries
 * once more with a new installation. Responses are decoded by ReadSuccessAsync, and failures
 * become TalrelixCloudAccessException with the server's error code and a localized message from
 * GetErrorMessage. The cached session and the secret-store pair are guarded by one semaphore,
 * _entitlementsSynchronized decides whether a rewrite first posts a Store proof, and quota
 * snapshots are published through QuotaStatusChanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Providers.Cloud;

/// <summary>
/// Both the cloud and the commerce interfaces run over one HttpClient and one installation session,
/// so catalog, checkout, claim and rewrite calls all send the same bearer credential.
/// </summary>
public sealed class TalrelixCloudService : ITalrelixCloudService, ITalrelixCommerceService, IDisposable
{
    /// <summary>
    /// Secret-store keys under which the installation id and its token persist across runs; they
    /// are written and deleted as a pair, and a stored session is reused only when both are present
    /// and the id parses as a Guid.
    /// </summary>
    private const string InstallationIdKey = "talrelix-cloud/installation-id-v1";
    private const string InstallationTokenKey = "talrelix-cloud/installation-token-v1";
    private readonly HttpClient _httpClient;
    private readonly ISecretStore _secretStore;
    private readonly ICloudStoreProofProvider _storeProofProvider;
    /// <summary>
    /// Single-slot gate that serializes loading, creating and clearing the installation, so
    /// concurrent first calls don't each register their own installation.
    /// </summary>
    private readonly SemaphoreSlim _installationGate = new(1, 1);
    /// <summary>
    /// Cached session; null until EnsureInstallationAsync fills it, and null again after a 401
    /// clears it.
    /// </summary>
    private InstallationSession? _installation;
    /// <summary>
    /// Set to true only at the end of a successful Store claim; RewriteAsync reads it to decide
    /// whether to synchronize first, and both a 401 and a subscription_inactive rewrite reset it to
    /// false.
    /// </summary>
    private bool _entitlementsSynchronized;

    public TalrelixCloudService(
        HttpClient httpClient,
        ISecretStore secretStore,
        ICloudStoreProofProvider storeProofProvider)
    {
        _httpClient = httpClient;
        _secretStore = secretStore;
        _storeProofProvider = storeProofProvider;
    }

    /// <summary>
    /// Raised with each quota snapshot from GetStatusAsync, from rewrite responses that carry
    /// quota, and from the refresh after quota exhaustion; handlers are invoked synchronously on
    /// the thread that finished the awaited request, since every await uses ConfigureAwait(false).
    /// </summary>
    public event EventHandler<TalrelixCloudQuotaStatus>? QuotaStatusChanged;

    /// <summary>
    /// Creates and stores an installation if none is cached or stored, so this call can reach the
    /// network on first use.
    /// </summary>
    public async Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default)
    {
        var session = await EnsureInstallationAsync(cancellationToken).ConfigureAwait(false);
        return session.InstallationId;
    }

    public async Task<TalrelixAccountStatus> GetAccountAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "api/v1/account/current"),
            cancellationToken).ConfigureAwait(false);

        // A 404 here means no account is linked to this installation and is reported as a
        // not-signed-in status rather than an error; any other failure status throws from
        // ReadSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new TalrelixAccountStatus(false, null, null);
        }

        var account = await ReadSuccessAsync<AccountResponse>(response, cancellationToken).ConfigureAwait(false);
        return new TalrelixAccountStatus(true, account.AccountId, account.Email);
    }

    public async Task<TalrelixSignInChallenge> BeginSignInAsync(
        string email,
        string locale,
        CancellationToken cancellationToken = default)
    {
        // Transport retry is turned off here, so a lost connection surfaces as
        // cloud_connection_failed instead of the sign-in POST being sent a second time; the 401
        // retry still applies.
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "api/v1/account/sign-in")
            {
                Content = JsonContent.Create(new { email, locale })
            },
            cancellationToken,
            retryTransportFailure: false).ConfigureAwait(false);

        return await ReadSuccessAsync<TalrelixSignInChallenge>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixSignInStatus> GetSignInStatusAsync(Guid challengeId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"api/v1/account/sign-in/{challengeId}"),
            cancellationToken).ConfigureAwait(false);

        return await ReadSuccessAsync<TalrelixSignInStatus>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, "api/v1/account/current"),
            cancellationToken).ConfigureAwait(false);
        // Only the status is checked; a successful sign-out body is never read.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<TalrelixCommerceProduct>> GetCommerceProductsAsync(
        CancellationToken cancellationToken = default)
    {
        return await GetCommerceProductsAsync("api/v1/commerce/catalog", cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TalrelixCommerceProduct>> GetLocalizedCommerceProductsAsync(
        string? countryCode,
        CancellationToken cancellationToken = default)
    {
        // Example: countryCode "CH" yields
        // "api/v1/commerce/catalog?localized=true&countryCode=CH", while null or whitespace leaves
        // only localized=true. Escaping keeps a stray '&' or '=' in the value from adding query
        // parameters.
        var path = "api/v1/commerce/catalog?localized=true";
        if (!string.IsNullOrWhiteSpace(countryCode))
        {
            path += "&countryCode=" + Uri.EscapeDataString(countryCode);
        }

        return await GetCommerceProductsAsync(path, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<TalrelixCommerceProduct>> GetCommerceProductsAsync(
        string path,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, path),
            cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<TalrelixCommerceProduct[]>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixLicenseLease> GetLicenseLeaseAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "api/v1/commerce/access"),
            cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<TalrelixLicenseLease>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixTrialActivation> StartCommerceTrialAsync(CancellationToken cancellationToken = default)
    {
        // Like sign-in, the trial POST is not re-sent after a transport failure; the failure is
        // reported instead.
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "api/v1/commerce/trial"),
            cancellationToken,
            retryTransportFailure: false).ConfigureAwait(false);
        return await ReadSuccessAsync<TalrelixTrialActivation>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixCheckoutSession> StartCheckoutAsync(
        string productId,
        string locale,
        CancellationToken cancellationToken = default)
    {
        // Only productId is validated; locale is serialized as given, including null.
        ArgumentException.ThrowIfNullOrWhiteSpace(productId);
        return await StartCheckoutAsync(new { productId, locale }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixCheckoutSession> StartLocalizedCheckoutAsync(
        string productId,
        string locale,
        long amountMinor,
        string currency,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productId);
        // Zero and negative amounts, and a blank currency, throw before any request is made.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountMinor);
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        return await StartCheckoutAsync(
            new { productId, locale, amountMinor, currency },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both checkout variants post here with the default transport retry, unlike sign-in and trial.
    /// The anonymous object's member names become the JSON property names: productId and locale,
    /// plus amountMinor and currency for the localized variant.
    /// </summary>
    private async Task<TalrelixCheckoutSession> StartCheckoutAsync(object request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "api/v1/commerce/checkout")
            {
                Content = JsonContent.Create(request)
            },
            cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<TalrelixCheckoutSession>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixCheckoutStatus> GetCheckoutStatusAsync(
        Guid attemptId,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"api/v1/commerce/checkout/{attemptId}"),
            cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<TalrelixCheckoutStatus>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Uri> CreateBillingPortalAsync(string locale, CancellationToken cancellationToken = default)
    {
        // Escaped once outside the factory, so every attempt builds the same query string.
        var encodedLocale = Uri.EscapeDataString(locale);
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, $"api/v1/commerce/portal?locale={encodedLocale}"),
            cancellationToken).ConfigureAwait(false);
        var portal = await ReadSuccessAsync<PortalResponse>(response, cancellationToken).ConfigureAwait(false);
        return portal.Url;
    }

    public async Task<TalrelixCloudAccessStatus> GetAccessStatusAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "api/v1/installations/current/access"),
            cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<TalrelixCloudAccessStatus>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TalrelixCloudSyncResult?> SynchronizeEntitlementsAsync(CancellationToken cancellationToken = default)
    {
        // Without an available Store platform, synchronization returns null without contacting the
        // cloud and leaves _entitlementsSynchronized unchanged.
        var platform = _storeProofProvider.Platform;
        if (platform == CloudStorePlatform.Unavailable)
        {
            return null;
        }

        MicrosoftStoreServiceTickets? microsoftTickets = null;
        // For the Microsoft platform, service tickets are fetched from the cloud first and passed
        // to the proof provider; for other platforms the provider receives null.
        if (platform == CloudStorePlatform.Microsoft)
        {
            using var ticketResponse = await SendAuthorizedAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "api/v1/store/microsoft/service-tickets"),
                cancellationToken).ConfigureAwait(false);
            microsoftTickets = await ReadSuccessAsync<MicrosoftStoreServiceTickets>(
                ticketResponse,
                cancellationToken).ConfigureAwait(false);
        }

        var proof = await _storeProofProvider.CreateProofAsync(microsoftTickets, cancellationToken).ConfigureAwait(false);
        // A null proof ends synchronization without setting _entitlementsSynchronized, so the next
        // rewrite tries again.
        if (proof == null)
        {
            return null;
        }

        (string Path, object Body) claim = proof switch
        {
            AppleStoreCloudProof apple => ("api/v1/store/apple/claims", new
            {
                signedSubscriptionTransaction = apple.SignedSubscriptionTransaction,
                signedTopUpTransactions = apple.SignedTopUpTransactions,
                signedTrialTransaction = apple.SignedTrialTransaction
            }),
            MicrosoftStoreCloudProof microsoft => ("api/v1/store/microsoft/claims", new
            {
                collectionsKey = microsoft.CollectionsKey,
                purchaseKey = microsoft.PurchaseKey
            }),
            _ => throw new InvalidOperationException("Unsupported Store proof type.")
        };

        // The proof type chosen above selects the claim endpoint and body fields; any other proof
        // type throws InvalidOperationException before anything is posted.
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, claim.Path)
            {
                Content = JsonContent.Create(claim.Body)
            },
            cancellationToken).ConfigureAwait(false);
        var result = await ReadSuccessAsync<TalrelixCloudSyncResult>(response, cancellationToken).ConfigureAwait(false);
        // Pending top-ups are completed only after the cloud accepted the claim; a failed claim
        // throws from ReadSuccessAsync first, so this call is skipped.
        await _storeProofProvider.CompletePendingTopUpsAsync(cancellationToken).ConfigureAwait(false);
        // Set last, so a failure anywhere above leaves the flag false.
        _entitlementsSynchronized = true;
        return result;
    }

    public async Task<TalrelixCloudQuotaStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // A subscription_inactive status error triggers one entitlement sync and a second status
        // request; if that one fails it propagates. Either way, a successful status is published
        // before being returned.
        try
        {
            return PublishQuotaStatus(await GetStatusCoreAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (TalrelixCloudAccessException exception) when (exception.Code == "subscription_inactive")
        {
            await SynchronizeEntitlementsAsync(cancellationToken).ConfigureAwait(false);
            return PublishQuotaStatus(await GetStatusCoreAsync(cancellationToken).ConfigureAwait(false));
        }
    }

    public async Task<AiResponse> RewriteAsync(AiRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The first rewrite of the session synchronizes entitlements. When sync returns null
        // because there is no platform or no proof, the flag stays false, so sync runs again
        // before every later rewrite.
        if (!_entitlementsSynchronized)
        {
            await SynchronizeEntitlementsAsync(cancellationToken).ConfigureAwait(false);
        }

        // The body, with its requestId, is built once, so the transport retry in
        // SendAuthorizedAsync and the post-sync retry in RewriteWithEntitlementRecoveryAsync both
        // send the same id.
        var body = new
        {
            requestId = Guid.NewGuid(),
            instructions = AiPromptFormatter.CreateInstructions(request),
            input = AiPromptFormatter.CreateInput(request)
        };
        try
        {
            return await RewriteWithEntitlementRecoveryAsync(body, cancellationToken).ConfigureAwait(false);
        }
        catch (TalrelixCloudAccessException exception) when (exception.Code == "quota_exhausted")
        {
            // Quota exhaustion refreshes and publishes the status so listeners see it, then
            // rethrows the original exception unchanged.
            await RefreshQuotaStatusSafelyAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<AiResponse> RewriteWithEntitlementRecoveryAsync(object body, CancellationToken cancellationToken)
    {
        try
        {
            return await RewriteCoreAsync(body, cancellationToken).ConfigureAwait(false);
        }
        catch (TalrelixCloudAccessException exception) when (exception.Code == "subscription_inactive")
        {
            // The cloud can authorize a request while its signed entitlement lease
            // is being renewed; reconcile once and retry instead of surfacing the
            // transient race.
            _entitlementsSynchronized = false;
            await SynchronizeEntitlementsAsync(cancellationToken).ConfigureAwait(false);
            // Only one retry; a second subscription_inactive propagates, because RewriteAsync
            // catches only quota_exhausted.
            return await RewriteCoreAsync(body, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<TalrelixCloudQuotaStatus> GetStatusCoreAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "api/v1/cloud/status"),
            cancellationToken).ConfigureAwait(false);
        // Maps the response through CreateQuotaStatus but does not publish it; each caller decides
        // whether to publish.
        return CreateQuotaStatus(await ReadSuccessAsync<QuotaResponse>(response, cancellationToken).ConfigureAwait(false));
    }

    private async Task RefreshQuotaStatusSafelyAsync(CancellationToken cancellationToken)
    {
        // Uses the caller's token, so a cancellation during the refresh is caught here too and
        // only traced.
        try
        {
            var status = await GetStatusCoreAsync(cancellationToken).ConfigureAwait(false);
            PublishQuotaStatus(status);
        }
        catch (Exception exception)
        {
            // The exhaustion error itself must remain visible even when a
            // best-effort status refresh cannot complete.
            System.Diagnostics.Trace.TraceWarning(
                "Talrelix Cloud quota could not be refreshed after an exhausted request: {0}",
                exception.Message);
        }
    }

    private async Task<AiResponse> RewriteCoreAsync(object body, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "api/v1/cloud/rewrites")
            {
                Content = JsonContent.Create(body)
            },
            cancellationToken).ConfigureAwait(false);
        var rewrite = await ReadSuccessAsync<RewriteResponse>(response, cancellationToken).ConfigureAwait(false);
        // Quota is optional in the rewrite response; when it is absent no event is raised and
        // listeners keep the previous status. RequestId and Replayed are deserialized but not
        // read.
        if (rewrite.Quota is not null)
        {
            PublishQuotaStatus(CreateQuotaStatus(rewrite.Quota));
        }

        return new AiResponse(rewrite.Output);
    }

    public void Dispose()
    {
        // The HttpClient passed to the constructor is disposed here too, so other code can't keep
        // using it afterwards.
        _installationGate.Dispose();
        _httpClient.Dispose();
    }

    private static TalrelixCloudQuotaStatus CreateQuotaStatus(QuotaResponse quota)
    {
        // Top-ups are not spendable during a trial.
        var hasTopUpCredit = !quota.IsTrial && quota.TopUpRemainingMicroChf > 0;
        // Example: IsTrial false with TopUpRemainingMicroChf 500 gives hasTopUpCredit true, and
        // IsTrial true with 500 gives false. TopUpReservedMicroChf plays no part in the mapping,
        // and a missing TopUpLevel becomes "normal".
        return new TalrelixCloudQuotaStatus(
            quota.CanRewrite,
            quota.SubscriptionState,
            quota.IsTrial,
            quota.PeriodEndsAt,
            quota.UsagePercent,
            quota.Level,
            hasTopUpCredit,
            quota.TopUpUsagePercent,
            quota.TopUpLevel ?? "normal");
    }

    private TalrelixCloudQuotaStatus PublishQuotaStatus(TalrelixCloudQuotaStatus status)
    {
        // With no subscribers, the status is returned without raising anything.
        QuotaStatusChanged?.Invoke(this, status);
        return status;
    }

    private async Task<HttpResponseMessage> SendAuthorizedAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken,
        bool retryTransportFailure = true)
    {
        // At most two attempts. Attempt 0 moves on to attempt 1 after a 401, or after a transport
        // failure when retries are allowed: an HttpRequestException, or a TaskCanceledException
        // not caused by the caller's token, such as an HttpClient timeout. On attempt 1 those
        // failures throw cloud_connection_failed, and a 401 leaves the loop.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var session = await EnsureInstallationAsync(cancellationToken).ConfigureAwait(false);
            // The factory builds a fresh message for each attempt because an HttpRequestMessage
            // can't be sent twice; disposing the request does not dispose the returned response.
            using var request = requestFactory();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // later by ReadSuccessAsync or CreateExceptionAsync. The caller owns the returned
                // response and disposes it with using.
                response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt == 0 && retryTransportFailure)
            {
                continue;
            }
            catch (TaskCanceledException) when (attempt == 0 && retryTransportFailure && !cancellationToken.IsCancellationRequested)
            {
                continue;
            }
            catch (HttpRequestException exception)
            {
                throw CreateConnectionException(exception);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // When the caller's own token is cancelled, no filter matches and the
                // TaskCanceledException propagates unchanged.
                throw CreateConnectionException(exception);
            }

            // Every status except 401 is returned as is, including 404 and other failures, which
            // callers turn into results or exceptions.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            response.Dispose();
            // Drops the cached session and both stored secrets, so the next iteration's
            // EnsureInstallationAsync registers a new installation.
            await ClearInstallationAsync(cancellationToken).ConfigureAwait(false);
            // A replacement installation inherits no account or Store entitlement
            // state, so the next cloud request must be authorized before it may
            // skip the lease synchronization it would otherwise treat as done.
            _entitlementsSynchronized = false;
        }

        // Reached only when the last attempt got a 401, including the case where attempt 0 failed
        // on transport and attempt 1 was rejected.
        throw new TalrelixCloudAccessException("invalid_installation_token", AppLocalizer.Get("Cloud_AuthenticationFailed"), (int)HttpStatusCode.Unauthorized);
    }

    private async Task<InstallationSession> EnsureInstallationAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate; the check is repeated after acquiring it, so a caller that
        // waited behind another creation returns the session that creation cached.
        if (_installation is not null)
        {
            return _installation;
        }

        await _installationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_installation is not null)
            {
                return _installation;
            }

            // A stored pair is reused without contacting the cloud. If either value is missing, or
            // the id doesn't parse, a new installation is registered and its values overwrite the
            // stored ones.
            var idValue = await _secretStore.GetAsync(InstallationIdKey, cancellationToken).ConfigureAwait(false);
            var token = await _secretStore.GetAsync(InstallationTokenKey, cancellationToken).ConfigureAwait(false);
            if (Guid.TryParse(idValue, out var installationId) && !string.IsNullOrWhiteSpace(token))
            {
                _installation = new InstallationSession(installationId, token);
                return _installation;
            }

            HttpResponseMessage response;
            try
            {
                // Registration is sent without a bearer token and without the retry loop, and
                // buffers the whole response under the default completion option.
                using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/installations/");
                response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException exception)
            {
                throw CreateConnectionException(exception);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw CreateConnectionException(exception);
            }

            using (response)
            {
                var createdSession = await ReadSuccessAsync<InstallationSession>(response, cancellationToken).ConfigureAwait(false);
                // The id is written before the token; if the token write fails, the id is deleted
                // with CancellationToken.None so cancellation can't stop the cleanup, and the
                // original exception is rethrown.
                await _secretStore.SetAsync(InstallationIdKey, createdSession.InstallationId.ToString(), cancellationToken).ConfigureAwait(false);
                try
                {
                    await _secretStore.SetAsync(InstallationTokenKey, createdSession.Token, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Avoid publishing a partial installation credential pair.
                    await _secretStore.DeleteAsync(InstallationIdKey, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
                // The session is cached only after both secrets were written.
                _installation = createdSession;
                return createdSession;
            }
        }
        finally
        {
            _installationGate.Release();
        }
    }

    /// <summary>
    /// Takes the same gate as EnsureInstallationAsync, so a clear can't interleave with a load or a
    /// registration; the token is deleted before the id.
    /// </summary>
    private async Task ClearInstallationAsync(CancellationToken cancellationToken)
    {
        await _installationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _installation = null;
            await _secretStore.DeleteAsync(InstallationTokenKey, cancellationToken).ConfigureAwait(false);
            await _secretStore.DeleteAsync(InstallationIdKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _installationGate.Release();
        }
    }

    /// <summary>
    /// A non-success status throws the server's coded error. A body that deserializes to null, is
    /// malformed JSON, or has a content type ReadFromJsonAsync doesn't support becomes
    /// invalid_response, carrying the HTTP status.
    /// </summary>
    private static async Task<T> ReadSuccessAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false);
            return value ?? throw new TalrelixCloudAccessException(
                "invalid_response",
                AppLocalizer.Get("Cloud_InvalidResponse"),
                (int)response.StatusCode);
        }
        catch (JsonException exception)
        {
            throw new TalrelixCloudAccessException(
                "invalid_response",
                AppLocalizer.Get("Cloud_InvalidResponse"),
                (int)response.StatusCode,
                exception);
        }
        catch (NotSupportedException exception)
        {
            throw new TalrelixCloudAccessException(
                "invalid_response",
                AppLocalizer.Get("Cloud_InvalidResponse"),
                (int)response.StatusCode,
                exception);
        }
    }

    private static async Task<TalrelixCloudAccessException> CreateExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Reads "code" from the root of the error body. A body that isn't JSON, such as an empty
        // one, or one that has no code property or a null code, ends up as cloud_request_failed.
        string? code = null;
        try
        {
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (document.RootElement.TryGetProperty("code", out var errorCode))
            {
                code = errorCode.GetString();
            }
        }
        catch (JsonException)
        {
            // A failed response without a structured cloud error is still
            // reported as a generic request failure below.
        }

        code ??= "cloud_request_failed";
        // Unknown codes stay on the exception as the server sent them but get the generic
        // Cloud_RequestFailed message from the default arm.
        return new TalrelixCloudAccessException(code, GetErrorMessage(code), (int)response.StatusCode);
    }

    /// <summary>
    /// Several codes share one message; for example, rate_limit_exceeded,
    /// concurrency_limit_exceeded and cloud_busy all map to Cloud_RateLimited, and both checkout
    /// conflicts map to Cloud_RequestConflict.
    /// </summary>
    private static string GetErrorMessage(string code)
    {
        return code switch
        {
            "quota_exhausted" => AppLocalizer.Get("Cloud_QuotaExhausted"),
            "subscription_inactive" => AppLocalizer.Get("Cloud_SubscriptionInactive"),
            "rate_limit_exceeded" or "concurrency_limit_exceeded" => AppLocalizer.Get("Cloud_RateLimited"),
            "cloud_busy" => AppLocalizer.Get("Cloud_RateLimited"),
            "cloud_temporarily_unavailable" => AppLocalizer.Get("Cloud_TemporarilyUnavailable"),
            "request_in_progress" or "idempotency_conflict" => AppLocalizer.Get("Cloud_RequestConflict"),
            "content_too_large" => AppLocalizer.Get("Cloud_ContentTooLarge"),
            "openai_request_failed" or "openai_generation_failed" => AppLocalizer.Get("Cloud_GenerationFailed"),
            "openai_output_limit_reached" => AppLocalizer.Get("Cloud_OutputLimitReached"),
            "openai_content_filtered" => AppLocalizer.Get("Cloud_ContentFiltered"),
            // Missing price/product IDs are server-side configuration errors,
            // not something a nightly retry can resolve the way catalog_changed is.
            "commerce_disabled" or "stripe_catalog_invalid" => AppLocalizer.Get("Commerce_Unavailable"),
            "commerce_catalog_changed" => AppLocalizer.Get("Commerce_CatalogChanged"),
            "trial_already_used" => AppLocalizer.Get("Commerce_TrialAlreadyUsed"),
            "subscription_active" or "access_already_owned" or "permanent_access_owned" => AppLocalizer.Get("Commerce_AccessAlreadyOwned"),
            "top_up_requires_subscription" => AppLocalizer.Get("License_TopUpRequiresSubscription"),
            "checkout_initializing" or "checkout_already_pending" => AppLocalizer.Get("Cloud_RequestConflict"),
            "account_required" => AppLocalizer.Get("Commerce_AccountRequired"),
            "openai_invalid_response" or "invalid_response" => AppLocalizer.Get("Cloud_InvalidResponse"),
            // These codes are retryable/operator-side outcomes. Do not expose
            // raw cloud diagnostics or internal policy names in the UI.
            "openai_not_configured" or "apple_cloud_disabled" or "microsoft_cloud_disabled" or
                "global_cost_cap_reached" or "cloud_disabled" or "entitlement_verification_required" or
                "openai_token_count_failed" => AppLocalizer.Get("Cloud_TemporarilyUnavailable"),
            _ => AppLocalizer.Get("Cloud_RequestFailed")
        };
    }

    private static TalrelixCloudAccessException CreateConnectionException(Exception exception)
    {
        // Transport failures are given no HTTP status, which sets them apart from coded HTTP
        // errors; the original exception is kept as the inner exception.
        return new TalrelixCloudAccessException("cloud_connection_failed", AppLocalizer.Get("Cloud_ConnectionFailed"), innerException: exception);
    }

    /// <summary>
    /// Reads the base URL from the assembly metadata entry TalrelixCloudApiBaseUrl. A missing entry
    /// yields null, which TryCreate rejects, and relative or non-https URLs throw as well, so only
    /// an absolute https URI is returned.
    /// </summary>
    public static Uri GetConfiguredBaseUri()
    {
        var value = typeof(TalrelixCloudService).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "TalrelixCloudApiBaseUrl")?.Value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Talrelix Cloud API base URL is invalid.");
        }

        return uri;
    }

    /// <summary>
    /// Shapes for the cloud's JSON replies; InstallationSession is also the cached credential and
    /// the value persisted to the secret store.
    /// </summary>
    private sealed record InstallationSession(Guid InstallationId, string Token);
    private sealed record AccountResponse(Guid AccountId, string? Email);
    private sealed record PortalResponse(Uri Url);

    private sealed record RewriteResponse(Guid RequestId, string Output, bool Replayed, QuotaResponse? Quota);

    /// <summary>
    /// Quota as returned by the status endpoint and embedded in rewrite responses;
    /// CreateQuotaStatus turns it into the public status and derives the top-up flag from IsTrial
    /// and TopUpRemainingMicroChf.
    /// </summary>
    private sealed record QuotaResponse(
        bool CanRewrite,
        string? SubscriptionState,
        bool IsTrial,
        DateTimeOffset? PeriodEndsAt,
        long TopUpRemainingMicroChf,
        long TopUpReservedMicroChf,
        int UsagePercent,
        string Level,
        int TopUpUsagePercent,
        string? TopUpLevel);
}
