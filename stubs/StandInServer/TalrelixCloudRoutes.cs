// Stands in for the Talrelix Cloud API (installations, cloud rewrites and quota, account sign-in, direct-channel
// commerce, store entitlement claims) and for the update manifest the program fetches.
// It is a licence and billing server, so it always refuses: no installation gets app or cloud access, the trial and
// the licence lease are refused, checkout never completes, store claims give no subscription and a cloud rewrite
// answers subscription_inactive. Sign-in completes by itself a short while after it was begun.
using System.Collections.Concurrent;

namespace Talrelix.StandInServer;

internal static class TalrelixCloudRoutes
{
    private static readonly TimeSpan SignInCompletionDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan CheckoutLifetime = TimeSpan.FromMinutes(5);
    private static readonly string[] KnownProductIds =
        ["full_unlock", "full_unlock_supporter", "rewrite.cloud.monthly", "rewrite.cloud.topup"];

    public static void MapTalrelixCloud(this WebApplication app)
    {
        var installations = new ConcurrentDictionary<string, Installation>(StringComparer.Ordinal);
        var accounts = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var challenges = new ConcurrentDictionary<Guid, SignInChallenge>();
        var checkouts = new ConcurrentDictionary<Guid, Checkout>();
        var api = app.MapGroup("api/v1");

        api.MapPost("installations/", () =>
        {
            var installation = new Installation(Guid.NewGuid(), Convert.ToHexString(Guid.NewGuid().ToByteArray()));
            installations[installation.Token] = installation;
            return Results.Json(new { installationId = installation.Id, token = installation.Token });
        });

        // The latest release is read from the setting TalrelixCloud:LatestVersion (environment TalrelixCloud__LatestVersion),
        // whether it is important from TalrelixCloud:ImportantUpdate (default false).
        api.MapGet("app-updates/{platform}", (string platform) =>
        {
            var latestVersion = app.Configuration["TalrelixCloud:LatestVersion"] ?? "1.0.0";
            var isImportant = app.Configuration.GetValue("TalrelixCloud:ImportantUpdate", false);
            return platform.ToLowerInvariant() switch
            {
                "macos" => Results.Json(new { latestVersion, isImportant, storeUrl = "macappstore://itunes.apple.com/app/talrelix" }),
                "windows" => Results.Json(new { latestVersion, isImportant, storeUrl = "ms-windows-store://pdp/?ProductId=TALRELIX" }),
                _ => Error("unknown_platform", StatusCodes.Status404NotFound)
            };
        });

        app.MapGet("stand-in/billing", () => Results.Content(
            "<html><body><p>Talrelix Cloud stand-in: this server takes no payments; nothing can be bought here.</p></body></html>",
            "text/html"));

        var authorized = api.MapGroup(string.Empty).AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
                || !installations.TryGetValue(header["Bearer ".Length..], out var installation))
            {
                return Error("invalid_installation_token", StatusCodes.Status401Unauthorized);
            }

            context.HttpContext.Items[nameof(Installation)] = installation;
            return await next(context);
        });

        authorized.MapGet("installations/current/access", (HttpContext context) => Results.Json(new
        {
            installationId = Current(context).Id,
            accessSource = "none",
            hasAppAccess = false,
            hasCloudAccess = false,
            accessEndsAt = (DateTimeOffset?)null
        }));

        authorized.MapGet("cloud/status", () => Results.Json(NoAccessQuota()));
        authorized.MapPost("cloud/rewrites", () => Error("subscription_inactive", StatusCodes.Status403Forbidden));

        authorized.MapGet("account/current", (HttpContext context) => Current(context).Account is { } account
            ? Results.Json(new { accountId = account.Id, email = account.Email })
            : Error("account_not_found", StatusCodes.Status404NotFound));

        authorized.MapDelete("account/current", (HttpContext context) =>
        {
            Current(context).Account = null;
            return Results.NoContent();
        });

        authorized.MapPost("account/sign-in", (HttpContext context, SignInRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@'))
            {
                return Error("invalid_email", StatusCodes.Status400BadRequest);
            }

            var challenge = new SignInChallenge(
                Guid.NewGuid(),
                Current(context),
                body.Email.Trim(),
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow + ChallengeLifetime);
            challenges[challenge.Id] = challenge;
            return Results.Json(new { challengeId = challenge.Id, expiresAt = challenge.ExpiresAt });
        });

        authorized.MapGet("account/sign-in/{challengeId:guid}", (HttpContext context, Guid challengeId) =>
        {
            if (!challenges.TryGetValue(challengeId, out var challenge) || challenge.Installation != Current(context))
            {
                return Error("sign_in_not_found", StatusCodes.Status404NotFound);
            }

            var now = DateTimeOffset.UtcNow;
            if (now >= challenge.ExpiresAt)
            {
                return Results.Json(new { status = "expired", accountId = (Guid?)null, email = challenge.Email, expiresAt = challenge.ExpiresAt });
            }

            if (now - challenge.CreatedAt < SignInCompletionDelay)
            {
                return Results.Json(new { status = "pending", accountId = (Guid?)null, email = challenge.Email, expiresAt = challenge.ExpiresAt });
            }

            var accountId = accounts.GetOrAdd(challenge.Email, _ => Guid.NewGuid());
            challenge.Installation.Account = new Account(accountId, challenge.Email);
            return Results.Json(new { status = "completed", accountId, email = challenge.Email, expiresAt = challenge.ExpiresAt });
        });

        authorized.MapGet("commerce/catalog", () => Results.Json(new[]
        {
            new { productId = "full_unlock", displayName = "Talrelix", description = "Unlock Talrelix for good.", formattedPrice = "CHF 19.00", amountMinor = 1900L, currency = "CHF", checkoutCurrencyLocked = false },
            new { productId = "full_unlock_supporter", displayName = "Talrelix Supporter", description = "Unlock Talrelix and support its development.", formattedPrice = "CHF 39.00", amountMinor = 3900L, currency = "CHF", checkoutCurrencyLocked = false },
            new { productId = "rewrite.cloud.monthly", displayName = "Talrelix Cloud", description = "Monthly cloud rewrites.", formattedPrice = "CHF 5.00", amountMinor = 500L, currency = "CHF", checkoutCurrencyLocked = false },
            new { productId = "rewrite.cloud.topup", displayName = "Talrelix Cloud top-up", description = "Extra cloud usage for this month.", formattedPrice = "CHF 3.00", amountMinor = 300L, currency = "CHF", checkoutCurrencyLocked = false }
        }));

        authorized.MapGet("commerce/access", () => Error("subscription_inactive", StatusCodes.Status403Forbidden));

        authorized.MapPost("commerce/trial", (HttpContext context) => Current(context).Account is null
            ? Error("account_required", StatusCodes.Status403Forbidden)
            : Error("trial_already_used", StatusCodes.Status409Conflict));

        authorized.MapPost("commerce/checkout", (HttpContext context, CheckoutRequest body) =>
        {
            if (Current(context).Account is null)
            {
                return Error("account_required", StatusCodes.Status403Forbidden);
            }

            if (!KnownProductIds.Contains(body.ProductId, StringComparer.Ordinal))
            {
                return Error("commerce_catalog_changed", StatusCodes.Status409Conflict);
            }

            var checkout = new Checkout(Guid.NewGuid(), Current(context), body.ProductId!, DateTimeOffset.UtcNow + CheckoutLifetime);
            checkouts[checkout.AttemptId] = checkout;
            return Results.Json(new { attemptId = checkout.AttemptId, checkoutUri = BillingPage(context.Request), expiresAt = checkout.ExpiresAt });
        });

        // Nobody ever pays here: an attempt stays open until it expires.
        authorized.MapGet("commerce/checkout/{attemptId:guid}", (HttpContext context, Guid attemptId) =>
            checkouts.TryGetValue(attemptId, out var checkout) && checkout.Installation == Current(context)
                ? Results.Json(new
                {
                    attemptId,
                    productId = checkout.ProductId,
                    status = DateTimeOffset.UtcNow >= checkout.ExpiresAt ? "expired" : "open",
                    expiresAt = checkout.ExpiresAt
                })
                : Error("checkout_not_found", StatusCodes.Status404NotFound));

        authorized.MapPost("commerce/portal", (HttpContext context) => Current(context).Account is null
            ? Error("account_required", StatusCodes.Status403Forbidden)
            : Results.Json(new { url = BillingPage(context.Request) }));

        // Both tickets here are 32 hex characters from a new Guid, not the Azure AD access tokens
        // that the Microsoft Store collection and purchase services accept as service tickets.
        authorized.MapPost("store/microsoft/service-tickets", (HttpContext context) => Results.Json(new
        {
            collectionsServiceTicket = Convert.ToHexString(Guid.NewGuid().ToByteArray()),
            collectionsExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
            purchaseServiceTicket = Convert.ToHexString(Guid.NewGuid().ToByteArray()),
            purchaseExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
            publisherUserId = Current(context).Id.ToString()
        }));

        authorized.MapPost("store/apple/claims", NoSubscription);
        authorized.MapPost("store/microsoft/claims", NoSubscription);
    }

    private static IResult NoSubscription() => Results.Json(new
    {
        subscriptionState = "missing",
        isTrial = false,
        periodEndsAt = (DateTimeOffset?)null,
        addedTopUps = 0
    });

    private static object NoAccessQuota() => new
    {
        canRewrite = false,
        subscriptionState = "missing",
        isTrial = false,
        periodEndsAt = (DateTimeOffset?)null,
        topUpRemainingMicroChf = 0L,
        topUpReservedMicroChf = 0L,
        usagePercent = 0,
        level = "normal",
        topUpUsagePercent = 0,
        topUpLevel = "normal"
    };

    private static IResult Error(string code, int statusCode) => Results.Json(new { code }, statusCode: statusCode);

    private static Installation Current(HttpContext context) => (Installation)context.Items[nameof(Installation)]!;

    private static string BillingPage(HttpRequest request) => $"{request.Scheme}://{request.Host}/stand-in/billing";

    private sealed record SignInRequest(string? Email, string? Locale);

    private sealed record CheckoutRequest(string? ProductId, string? Locale);

    private sealed record Account(Guid Id, string Email);

    private sealed record SignInChallenge(Guid Id, Installation Installation, string Email, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

    private sealed record Checkout(Guid AttemptId, Installation Installation, string ProductId, DateTimeOffset ExpiresAt);

    private sealed class Installation(Guid id, string token)
    {
        public Guid Id { get; } = id;

        public string Token { get; } = token;

        public Account? Account { get; set; }
    }
}
