/*
 * Drives the cloud service and its provider against two servers: CloudStandIn, which plays the
 * whole cloud, and LocalHttpServer, whose reply each test chooses from the request path and which
 * records every request. The service keeps its installation id and token in the secret store under
 * the two keys below. It registers when it first needs to and then reuses the stored token. Tests
 * pin the order of requests, the single re-registration after a 401 and the mapping of server
 * error codes to localized messages.
 */
using Talrelix.Core.Abstractions;
using Talrelix.Core.Exceptions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Providers.Cloud;

namespace Talrelix.Core.Tests;

public sealed class TalrelixCloudServiceTests
{
    private const string IdKey = "talrelix-cloud/installation-id-v1";
    private const string TokenKey = "talrelix-cloud/installation-token-v1";
    /// <summary>
    /// Reply served for POST /api/v1/installations/: the installation id and the token the service
    /// must then send as "Bearer fresh".
    /// </summary>
    private const string Registration = """{"installationId":"6f1c1d2e-4b1a-4c55-9a43-2a7e0c6a9b10","token":"fresh"}""";

    [Fact]
    public async Task CloudRewriteWithoutAccessIsRefusedWithTheLocalizedMessage()
    {
        await using var server = await CloudStandIn.StartAsync();
        var proofs = new AppleProofProvider();
        using var service = new TalrelixCloudService(server.Client(), new MemorySecretStore(), proofs);
        var provider = new TalrelixCloudProvider(service);

        var exception = await Assert.ThrowsAsync<TalrelixCloudAccessException>(
            () => provider.ProcessAsync(new AiRequest("text", "Fix it"), CancellationToken.None));

        Assert.Equal("subscription_inactive", exception.Code);
        Assert.Equal(AppLocalizer.Get("Cloud_SubscriptionInactive"), exception.Message);
        // The proof provider's pending top-ups are completed twice in the course of the refused
        // rewrite.
        Assert.Equal(2, proofs.CompletedClaims);
    }

    [Fact]
    public async Task QuotaStatusOfAnInstallationWithoutAccessIsPublished()
    {
        await using var server = await CloudStandIn.StartAsync();
        using var service = new TalrelixCloudService(server.Client(), new MemorySecretStore(), new AppleProofProvider());
        TalrelixCloudQuotaStatus? published = null;
        service.QuotaStatusChanged += (_, status) => published = status;

        var status = await service.GetStatusAsync();

        // The status returned and the one raised through QuotaStatusChanged are the same instance.
        Assert.Same(status, published);
        Assert.False(status.CanRewrite);
        Assert.False((await service.GetAccessStatusAsync()).HasCloudAccess);
    }

    [Fact]
    public async Task CheckoutNeedsAnAccountAndStaysUnpaid()
    {
        await using var server = await CloudStandIn.StartAsync();
        using var service = new TalrelixCloudService(server.Client(), new MemorySecretStore(), new AppleProofProvider());
        // Before sign-in, checkout is refused with the account-required message. After sign-in the
        // attempt stays open, neither completed nor terminal, and no licence lease is granted.
        var refused = await Assert.ThrowsAsync<TalrelixCloudAccessException>(
            () => service.StartCheckoutAsync(AppPurchaseCatalog.StandardUnlockProductId, "en"));
        Assert.Equal(AppLocalizer.Get("Commerce_AccountRequired"), refused.Message);
        await SignInAsync(service, "ada@example.org");

        var checkout = await service.StartCheckoutAsync(AppPurchaseCatalog.StandardUnlockProductId, "en");
        var status = await service.GetCheckoutStatusAsync(checkout.AttemptId);

        Assert.False(status.IsCompleted);
        Assert.False(status.IsTerminal);
        await Assert.ThrowsAsync<TalrelixCloudAccessException>(() => service.GetLicenseLeaseAsync());
    }

    [Fact]
    public async Task RegistersTheInstallationOnceAndSendsItsToken()
    {
        using var server = new LocalHttpServer(request => request.Path == "/api/v1/installations/"
            ? (200, Registration)
            : (200, "[]"));
        var secrets = new MemorySecretStore();
        using var service = new TalrelixCloudService(new HttpClient { BaseAddress = server.BaseAddress }, secrets, new AppleProofProvider());

        await service.GetCommerceProductsAsync();
        await service.GetCommerceProductsAsync();

        Assert.Equal(Guid.Parse("6f1c1d2e-4b1a-4c55-9a43-2a7e0c6a9b10"), await service.GetInstallationIdAsync());
        // Two catalog calls lead to one registration. The POST carries no Authorization, which
        // prints as empty and leaves the trailing space, and both GETs send the stored token.
        Assert.Equal(
            ["POST /api/v1/installations/ ", "GET /api/v1/commerce/catalog Bearer fresh", "GET /api/v1/commerce/catalog Bearer fresh"],
            server.Requests.Select(request => $"{request.Method} {request.Path} {request.Authorization}"));
        Assert.Equal("fresh", secrets[TokenKey]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnUnauthorizedTokenIsReplacedOnceThenRefused(bool alwaysUnauthorized)
    {
        // Catalog requests succeed only with "Bearer fresh", and in the always-unauthorized case
        // never. The secret store starts with a random id and the token "stale".
        using var server = new LocalHttpServer(request => request.Path == "/api/v1/installations/"
            ? (200, Registration)
            : request.Authorization == "Bearer fresh" && !alwaysUnauthorized ? (200, "[]") : (401, "{}"));
        var secrets = new MemorySecretStore { [IdKey] = Guid.NewGuid().ToString(), [TokenKey] = "stale" };
        using var service = new TalrelixCloudService(new HttpClient { BaseAddress = server.BaseAddress }, secrets, new AppleProofProvider());

        if (alwaysUnauthorized)
        {
            var exception = await Assert.ThrowsAsync<TalrelixCloudAccessException>(() => service.GetCommerceProductsAsync());
            Assert.Equal(("invalid_installation_token", AppLocalizer.Get("Cloud_AuthenticationFailed")), (exception.Code, exception.Message));
        }
        else
        {
            Assert.Empty(await service.GetCommerceProductsAsync());
            Assert.Equal("fresh", secrets[TokenKey]);
        }

        // Either way the sequence is stale (401), then re-registration without a token, then
        // fresh. After a second 401 the service gives up rather than registering again.
        Assert.Equal(["Bearer stale", null, "Bearer fresh"], server.Requests.Select(request => request.Authorization));
    }

    /// <summary>
    /// Known codes map to their own messages; an unknown code is kept but gets the generic message.
    /// The HTML body yields the code cloud_request_failed, and the 502 status is carried on the
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("""{"code":"quota_exhausted"}""", "quota_exhausted", "Cloud_QuotaExhausted")]
    [InlineData("""{"code":"concurrency_limit_exceeded"}""", "concurrency_limit_exceeded", "Cloud_RateLimited")]
    [InlineData("""{"code":"trial_already_used"}""", "trial_already_used", "Commerce_TrialAlreadyUsed")]
    [InlineData("""{"code":"permanent_access_owned"}""", "permanent_access_owned", "Commerce_AccessAlreadyOwned")]
    [InlineData("""{"code":"global_cost_cap_reached"}""", "global_cost_cap_reached", "Cloud_TemporarilyUnavailable")]
    [InlineData("""{"code":"something_new"}""", "something_new", "Cloud_RequestFailed")]
    [InlineData("<html>Bad gateway</html>", "cloud_request_failed", "Cloud_RequestFailed")]
    public async Task ErrorCodesMapToLocalizedMessages(string body, string code, string messageKey)
    {
        using var server = new LocalHttpServer(request => request.Path == "/api/v1/installations/" ? (200, Registration) : (502, body));
        using var service = new TalrelixCloudService(new HttpClient { BaseAddress = server.BaseAddress }, new MemorySecretStore(), new AppleProofProvider());

        var exception = await Assert.ThrowsAsync<TalrelixCloudAccessException>(() => service.StartCommerceTrialAsync());

        Assert.Equal((code, AppLocalizer.Get(messageKey), 502), (exception.Code, exception.Message, exception.StatusCode));
    }

    /// <summary>
    /// Begins a sign-in and polls its status up to 50 times, 200 ms apart, so for about ten
    /// seconds, failing the test if it never completes.
    /// </summary>
    private static async Task SignInAsync(TalrelixCloudService service, string email)
    {
        var challenge = await service.BeginSignInAsync(email, "en");
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if ((await service.GetSignInStatusAsync(challenge.ChallengeId)).IsCompleted)
            {
                return;
            }

            await Task.Delay(200);
        }

        Assert.Fail("The sign-in challenge never completed.");
    }

    /// <summary>
    /// Answers as the Apple platform with an empty proof and counts calls to
    /// CompletePendingTopUpsAsync in CompletedClaims.
    /// </summary>
    private sealed class AppleProofProvider : ICloudStoreProofProvider
    {
        public int CompletedClaims { get; private set; }

        public CloudStorePlatform Platform => CloudStorePlatform.Apple;

        public Task<StoreCloudProof> CreateProofAsync(MicrosoftStoreServiceTickets? microsoftServiceTickets, CancellationToken cancellationToken = default) =>
            Task.FromResult<StoreCloudProof>(new AppleStoreCloudProof(null, null, []));

        public Task CompletePendingTopUpsAsync(CancellationToken cancellationToken = default)
        {
            CompletedClaims++;
            return Task.CompletedTask;
        }
    }
}
