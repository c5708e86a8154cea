/*
 * Works out whether the app may be used, and runs purchases, trials and restores through one of
 * two channels fixed at construction: a commerce service with a licence lease cached in the secret
 * store, or a platform purchase provider with cached store entitlements. GetStatusAsync reads only
 * local stores and the in-memory server access, while RefreshStatusAsync first pulls fresh data
 * from the remote services, saves it, and then calls GetStatusAsync. Restores, direct trial starts
 * and successful purchases call RefreshStatusAsync afterwards. Outside direct mode, a local trial
 * is kept as a record signed with a random key and guarded by a semaphore, and time comes from the
 * trusted provider when it answers, else the local clock.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talrelix.Core.Abstractions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;
using Talrelix.Infrastructure.Persistence;

namespace Talrelix.Infrastructure.Access;

/// <summary>
/// Decides whether Talrelix may be used: the seven-day trial, permanent unlocks, cloud subscriptions and
/// server-owned allowances, through the app store or, in direct distribution, through Talrelix commerce.
/// </summary>
public sealed class AppAccessService : IAppAccessService, IDisposable
{
    /// <summary>
    /// Holds the signed local trial record as "payload.signature"; it is written only together with
    /// the integrity key below.
    /// </summary>
    internal const string TrialStateKey = "app-access/trial-state-v1";
    /// <summary>
    /// Holds a base64 HMAC key that AnchorTrialAsync creates anew for each trial it anchors.
    /// </summary>
    internal const string TrialIntegrityKey = "app-access/trial-integrity-key-v1";
    /// <summary>
    /// Holds the last lease from the commerce service as camelCase JSON; it is used only in direct
    /// mode.
    /// </summary>
    internal const string LicenseLeaseKey = "talrelix-commerce/license-lease-v1";
    internal static readonly TimeSpan TrialDuration = TimeSpan.FromDays(7);
    /// <summary>
    /// Time between checkout status polls in PurchaseDirectAsync. The delay runs on _timeProvider,
    /// so a fake provider can advance it.
    /// </summary>
    private static readonly TimeSpan CheckoutPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The lease and the trial record are both stored with these options. Reading them back needs
    /// the same naming policy, because property matching is case-sensitive by default.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ISecretStore _secretStore;
    private readonly StoreEntitlementCacheStore _entitlementCache;
    private readonly PurchaseEntitlementStore _purchaseEntitlementStore;
    private readonly IAppPurchaseProvider _purchaseProvider;
    private readonly ITalrelixCloudService _cloudService;
    private readonly ITalrelixCommerceService _commerceService;
    private readonly ITrustedTimeProvider _trustedTimeProvider;
    private readonly TimeProvider _timeProvider;
    private readonly bool _isDirect;
    /// <summary>
    /// Makes the read-then-write of the trial record in ObserveTrialAsync and StartTrialAsync one
    /// step within this instance, so two callers cannot both anchor a trial.
    /// </summary>
    private readonly SemaphoreSlim _trialGate = new(1, 1);
    /// <summary>
    /// Kept in memory only: it is null until a non-direct refresh succeeds, and a failed refresh
    /// keeps the previous value.
    /// </summary>
    private TalrelixCloudAccessStatus? _serverAccess;

    public AppAccessService(
        ISecretStore secretStore,
        StoreEntitlementCacheStore entitlementCache,
        PurchaseEntitlementStore purchaseEntitlementStore,
        IAppPurchaseProvider purchaseProvider,
        ITalrelixCloudService cloudService,
        ITalrelixCommerceService commerceService,
        ITrustedTimeProvider trustedTimeProvider,
        TimeProvider timeProvider)
        : this(
            secretStore,
            entitlementCache,
            purchaseEntitlementStore,
            purchaseProvider,
            cloudService,
            commerceService,
            trustedTimeProvider,
            timeProvider,
            AppDistributionInfo.IsDirect)
    {
    }

    /// <summary>
    /// Takes the distribution mode as an argument, so both channels can be built without relying on
    /// the process-wide flag.
    /// </summary>
    internal AppAccessService(
        ISecretStore secretStore,
        StoreEntitlementCacheStore entitlementCache,
        PurchaseEntitlementStore purchaseEntitlementStore,
        IAppPurchaseProvider purchaseProvider,
        ITalrelixCloudService cloudService,
        ITalrelixCommerceService commerceService,
        ITrustedTimeProvider trustedTimeProvider,
        TimeProvider timeProvider,
        bool isDirect)
    {
        _secretStore = secretStore;
        _entitlementCache = entitlementCache;
        _purchaseEntitlementStore = purchaseEntitlementStore;
        _purchaseProvider = purchaseProvider;
        _cloudService = cloudService;
        _commerceService = commerceService;
        _trustedTimeProvider = trustedTimeProvider;
        _timeProvider = timeProvider;
        _isDirect = isDirect;
    }

    /// <summary>
    /// In direct mode all four capability flags are true or Direct, whatever the provider reports.
    /// </summary>
    public bool CanPurchase => _isDirect || _purchaseProvider.IsAvailable;

    public bool RequiresExplicitTrialActivation => _isDirect || _purchaseProvider.RequiresExplicitTrialActivation;

    public AppPurchaseChannel PurchaseChannel => _isDirect ? AppPurchaseChannel.Direct : _purchaseProvider.PurchaseChannel;

    public bool RequiresAccount => _isDirect || _purchaseProvider.RequiresAccount;

    /// <summary>
    /// Direct mode maps commerce products field by field into the store product shape. An
    /// unavailable provider yields an empty list instead of being asked.
    /// </summary>
    public async Task<IReadOnlyList<AppStoreProduct>> GetProductsAsync(CancellationToken cancellationToken = default)
    {
        if (_isDirect)
        {
            var products = await _commerceService.GetCommerceProductsAsync(cancellationToken).ConfigureAwait(false);
            return products
                .Select(product => new AppStoreProduct(
                    product.ProductId,
                    product.DisplayName,
                    product.Description,
                    product.FormattedPrice))
                .ToArray();
        }

        return _purchaseProvider.IsAvailable
            ? await _purchaseProvider.GetProductsAsync(cancellationToken).ConfigureAwait(false)
            : [];
    }

    /// <summary>
    /// Builds the status from local data alone. Kind goes by priority: supporter unlock, standard
    /// unlock, live complimentary server access, then the trial state.
    /// </summary>
    public async Task<AppAccessStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var now = await GetUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (_isDirect)
        {
            return BuildDirectStatus(await LoadLeaseAsync(cancellationToken).ConfigureAwait(false), now);
        }

        var cached = await _entitlementCache.LoadAsync(cancellationToken).ConfigureAwait(false);
        var purchase = await _purchaseEntitlementStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With no cache the empty snapshot is used, so the trial and unlock checks below see no
        // store data.
        var snapshot = cached?.Snapshot ?? StoreEntitlementSnapshot.Empty;
        // Always observed, even when an unlock exists, because the trial fields are reported
        // either way. Without explicit activation this call may anchor a new trial.
        var trial = await ObserveTrialAsync(now, snapshot, cancellationToken).ConfigureAwait(false);

        // The purchase record is the fallback because a failed refresh may delete the cache but
        // never deletes it. A permanent unlock therefore survives a cleared cache.
        var unlockProductId = snapshot.HasPermanentUnlock ? snapshot.PermanentUnlockProductId : purchase?.ProductId;
        var cloudState = snapshot.CloudSubscriptionState;
        // A subscription cached as active or canceling is shown as expired once the snapshot says
        // it no longer covers now.
        if (cloudState is CloudSubscriptionState.Active or CloudSubscriptionState.Canceling
            && !snapshot.HasActiveCloudSubscription(now))
        {
            cloudState = CloudSubscriptionState.Expired;
        }

        // Only complimentary access counts here, and only while its end is absent or still ahead
        // of now.
        var serverAccess = _serverAccess is { IsComplimentary: true } access
            && (access.AccessEndsAt is null || access.AccessEndsAt > now)
                ? access
                : null;

        var kind = unlockProductId switch
        {
            AppPurchaseCatalog.SupporterUnlockProductId => AppAccessKind.PurchasedSupporter,
            AppPurchaseCatalog.StandardUnlockProductId => AppAccessKind.Purchased,
            _ when serverAccess?.HasAppAccess == true => AppAccessKind.Complimentary,
            _ => trial.Kind
        };

        return new AppAccessStatus(
            kind,
            trial.StartedAtUtc,
            trial.EndsAtUtc,
            trial.Remaining,
            unlockProductId,
            cloudState,
            snapshot.CloudSubscriptionEndsAtUtc,
            serverAccess?.HasCloudAccess == true,
            serverAccess?.AccessEndsAt,
            trial.Kind != AppAccessKind.TrialNotStarted);
    }

    /// <summary>
    /// Each remote step fails on its own terms and only logs. Cancellation is not caught, so it
    /// still reaches the caller.
    /// </summary>
    public async Task<AppAccessStatus> RefreshStatusAsync(CancellationToken cancellationToken = default)
    {
        if (_isDirect)
        {
            try
            {
                var lease = await _commerceService.GetLicenseLeaseAsync(cancellationToken).ConfigureAwait(false);
                // The service returning no lease clears the stored one, so the next status shows
                // the trial as not started.
                if (lease is null)
                {
                    await _secretStore.DeleteAsync(LicenseLeaseKey, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _secretStore.SetAsync(
                        LicenseLeaseKey,
                        JsonSerializer.Serialize(lease, SerializerOptions),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The last lease stands until it expires.
                Trace.TraceInformation("The Talrelix licence lease could not be refreshed: {0}", exception.Message);
            }

            return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }

        // When the provider is unavailable, the cache and purchase record are left as they are.
        if (_purchaseProvider.IsAvailable)
        {
            try
            {
                var snapshot = await _purchaseProvider.GetEntitlementsAsync(cancellationToken).ConfigureAwait(false);
                // Trusted time stamps the cache entry and the purchase record.
                var validatedAt = await GetUtcNowAsync(cancellationToken).ConfigureAwait(false);
                await _entitlementCache.SaveAsync(
                    new StoreEntitlementCacheStore.CachedStoreEntitlements(snapshot, validatedAt),
                    cancellationToken).ConfigureAwait(false);

                // The purchase record follows the fresh snapshot: it is written when an unlock is
                // present and deleted otherwise.
                if (snapshot.HasPermanentUnlock)
                {
                    await _purchaseEntitlementStore.SaveAsync(
                        new PurchaseEntitlementStore.PurchaseEntitlement(snapshot.PermanentUnlockProductId!, validatedAt),
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _purchaseEntitlementStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Trace.TraceInformation("Store entitlements could not be refreshed: {0}", exception.Message);
                // Some providers keep the last good entitlements when refresh fails; for the rest
                // the cache is dropped and status falls back to the purchase record.
                if (!_purchaseProvider.RetainCachedEntitlementsOnRefreshFailure)
                {
                    await _entitlementCache.DeleteAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        try
        {
            // Reached only in non-direct mode, because the direct branch returns earlier.
            _serverAccess = await _cloudService.GetAccessStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace.TraceInformation("Talrelix Cloud access could not be refreshed: {0}", exception.Message);
        }

        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank product id throws before any channel is chosen.
    /// </summary>
    public async Task<AppPurchaseResult> PurchaseAsync(string productId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productId);

        if (_isDirect)
        {
            return await PurchaseDirectAsync(productId, cancellationToken).ConfigureAwait(false);
        }

        if (!_purchaseProvider.IsAvailable)
        {
            return AppPurchaseResult.Unavailable();
        }

        var result = await _purchaseProvider.PurchaseAsync(productId, cancellationToken).ConfigureAwait(false);
        // Only a completed purchase triggers a refresh; cancelled or failed results are returned
        // untouched.
        if (result.Kind == AppPurchaseResultKind.Purchased)
        {
            await RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Direct trials start on the server and take their dates from its reply. Store-channel trials
    /// are anchored locally.
    /// </summary>
    public async Task<AppPurchaseResult> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        if (_isDirect)
        {
            var activation = await _commerceService.StartCommerceTrialAsync(cancellationToken).ConfigureAwait(false);
            await RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
            return AppPurchaseResult.Purchased(AppPurchaseCatalog.TrialProductId, activation.StartsAt, activation.EndsAt);
        }

        // Time and cache are read before the gate is taken, so waiting on the gate does not hold
        // up those reads.
        var now = await GetUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var cached = await _entitlementCache.LoadAsync(cancellationToken).ConfigureAwait(false);

        await _trialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (started, _) = await ReadTrialAsync(cancellationToken).ConfigureAwait(false);
            // A record that fails its check still counts as started, as does a trial start
            // reported by the store.
            if (started || cached?.Snapshot.TrialStartedAtUtc is not null)
            {
                return AppPurchaseResult.Failed(
                    AppPurchaseCatalog.TrialProductId,
                    AppLocalizer.Get("Commerce_TrialAlreadyUsed"));
            }

            await AnchorTrialAsync(now, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _trialGate.Release();
        }

        // The dates returned are computed from the same now that was anchored, so they match the
        // record.
        return AppPurchaseResult.Purchased(AppPurchaseCatalog.TrialProductId, now, now + TrialDuration);
    }

    public async Task<AppPurchaseResult> RestorePurchasesAsync(CancellationToken cancellationToken = default)
    {
        // Direct mode has no provider restore, so NotFound stands unless the refresh finds a
        // permanent unlock.
        var result = AppPurchaseResult.NotFound();
        if (!_isDirect)
        {
            if (!_purchaseProvider.IsAvailable)
            {
                return AppPurchaseResult.Unavailable();
            }

            result = await _purchaseProvider.RestorePurchasesAsync(cancellationToken).ConfigureAwait(false);
        }

        var status = await RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
        // A permanent unlock found after refresh wins over whatever the provider restore returned.
        return status.HasPermanentUnlock
            ? AppPurchaseResult.Purchased(status.PurchasedProductId!)
            : result;
    }

    public async Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken = default)
    {
        if (!_isDirect)
        {
            await _purchaseProvider.OpenSubscriptionManagementAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // The portal is opened in the current UI culture; when the service returns none, nothing
        // happens.
        var portal = await _commerceService
            .CreateBillingPortalAsync(ApplicationCulture.Current.Name, cancellationToken)
            .ConfigureAwait(false);
        if (portal is not null)
        {
            OpenInBrowser(portal);
        }
    }

    public void Dispose() => _trialGate.Dispose();

    /// <summary>
    /// Opens the checkout in the browser and polls every two seconds until an outcome is known.
    /// Cancellation ends the loop by throwing from the delay or the status call.
    /// </summary>
    private async Task<AppPurchaseResult> PurchaseDirectAsync(string productId, CancellationToken cancellationToken)
    {
        var session = await _commerceService
            .StartCheckoutAsync(productId, ApplicationCulture.Current.Name, cancellationToken)
            .ConfigureAwait(false);
        OpenInBrowser(session.CheckoutUri);

        while (true)
        {
            await Task.Delay(CheckoutPollInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
            var checkout = await _commerceService
                .GetCheckoutStatusAsync(session.AttemptId, cancellationToken)
                .ConfigureAwait(false);

            // Completion is tested first, so a checkout that is both completed and terminal counts
            // as purchased.
            if (checkout.IsCompleted)
            {
                await RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
                // The purchase time comes from the local time provider, not from trusted time.
                return AppPurchaseResult.Purchased(productId, _timeProvider.GetUtcNow());
            }

            if (checkout.Status == "failed")
            {
                return AppPurchaseResult.Failed(productId, AppLocalizer.Get("License_PurchaseFailed"));
            }

            // Any other terminal state, or passing the checkout's expiry, is reported as
            // cancelled.
            if (checkout.IsTerminal || _timeProvider.GetUtcNow() >= checkout.ExpiresAt)
            {
                return AppPurchaseResult.Cancelled(productId);
            }
        }
    }

    /// <summary>
    /// With no lease, the status is a trial that has not started.
    /// </summary>
    private static AppAccessStatus BuildDirectStatus(TalrelixLicenseLease? lease, DateTimeOffset now)
    {
        if (lease is null)
        {
            return new AppAccessStatus(AppAccessKind.TrialNotStarted, default, default, TimeSpan.Zero, TrialHasStarted: false);
        }

        // All three must hold: the lease itself still valid, app access granted, and the access
        // window not closed. For example, a trial lease whose access ends on day 7 is inactive on
        // day 8.
        var active = lease.ExpiresAt > now
            && lease.HasAppAccess
            && (lease.AccessEndsAt is null || lease.AccessEndsAt > now);
        var isTrial = lease.ProductId == AppPurchaseCatalog.TrialProductId;
        // Arms are checked in order. An inactive lease is reported as an expired trial if it is a
        // trial or has an access start, else as not started.
        var kind = lease.ProductId switch
        {
            AppPurchaseCatalog.SupporterUnlockProductId when active => AppAccessKind.PurchasedSupporter,
            AppPurchaseCatalog.StandardUnlockProductId when active => AppAccessKind.Purchased,
            _ when active && lease.AccessSource == TalrelixCloudAccessSources.Complimentary => AppAccessKind.Complimentary,
            _ when active && isTrial => AppAccessKind.Trial,
            _ when isTrial || lease.AccessStartsAt is not null => AppAccessKind.TrialExpired,
            _ => AppAccessKind.TrialNotStarted
        };
        // Trial dates are filled only for trial leases. A missing start or end becomes default.
        var trialStart = isTrial ? lease.AccessStartsAt ?? default : default;
        var trialEnd = isTrial ? lease.AccessEndsAt ?? default : default;
        // Cloud access is reported only for the cloud subscription product and only while the
        // lease is valid.
        var cloudActive = lease.ProductId == AppPurchaseCatalog.CloudSubscriptionProductId
            && lease.ExpiresAt > now
            && lease.HasCloudAccess;

        // Remaining time is positive only for an active trial. For example, with the end on day 7
        // and now day 5, two days remain.
        return new AppAccessStatus(
            kind,
            trialStart,
            trialEnd,
            kind == AppAccessKind.Trial && trialEnd > now ? trialEnd - now : TimeSpan.Zero,
            kind is AppAccessKind.Purchased or AppAccessKind.PurchasedSupporter ? lease.ProductId : null,
            cloudActive ? CloudSubscriptionState.Active : CloudSubscriptionState.Missing,
            cloudActive ? lease.AccessEndsAt : null,
            kind == AppAccessKind.Complimentary && lease.HasCloudAccess,
            kind == AppAccessKind.Complimentary ? lease.AccessEndsAt : null,
            kind != AppAccessKind.TrialNotStarted);
    }

    /// <summary>
    /// A missing or blank value, or JSON that does not parse, gives no lease; bad JSON is logged as
    /// a warning.
    /// </summary>
    private async Task<TalrelixLicenseLease?> LoadLeaseAsync(CancellationToken cancellationToken)
    {
        var json = await _secretStore.GetAsync(LicenseLeaseKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<TalrelixLicenseLease>(json, SerializerOptions);
        }
        catch (JsonException exception)
        {
            Trace.TraceWarning("The Talrelix licence lease is invalid and will be ignored: {0}", exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Trial data from the store wins when no local trial exists, with the end defaulting to seven
    /// days after the store's start.
    /// </summary>
    private async Task<TrialWindow> ObserveTrialAsync(
        DateTimeOffset now,
        StoreEntitlementSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        await _trialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (started, state) = await ReadTrialAsync(cancellationToken).ConfigureAwait(false);
            if (!started && snapshot.TrialStartedAtUtc is { } storeStart)
            {
                var storeEnd = snapshot.TrialEndsAtUtc ?? storeStart + TrialDuration;
                return CreateWindow(storeStart, storeEnd, now);
            }

            // Channels that start trials on first use anchor one here on the first status read.
            if (!started && !RequiresExplicitTrialActivation)
            {
                state = await AnchorTrialAsync(now, cancellationToken).ConfigureAwait(false);
            }
            else if (!started)
            {
                return new TrialWindow(AppAccessKind.TrialNotStarted, default, default, TimeSpan.Zero);
            }

            if (state is null)
            {
                // Tampered or unreadable trial state never grants a fresh trial.
                return new TrialWindow(AppAccessKind.TrialExpired, default, default, TimeSpan.Zero);
            }

            // The latest time ever seen counts, so a clock set back does not extend the trial.
            var observed = now > state.LastObservedAtUtc ? now : state.LastObservedAtUtc;
            var endsAt = state.StartedAtUtc + TrialDuration;
            // The record is written only when time moves forward and the trial had not ended at
            // the last observation, so an expired trial is not rewritten.
            if (now > state.LastObservedAtUtc && state.LastObservedAtUtc < endsAt)
            {
                await WriteTrialAsync(state with { LastObservedAtUtc = now }, cancellationToken).ConfigureAwait(false);
            }

            return CreateWindow(state.StartedAtUtc, endsAt, observed);
        }
        finally
        {
            _trialGate.Release();
        }
    }

    /// <summary>
    /// now equal to endsAt already counts as expired.
    /// </summary>
    private static TrialWindow CreateWindow(DateTimeOffset startedAt, DateTimeOffset endsAt, DateTimeOffset now)
    {
        return now < endsAt
            ? new TrialWindow(AppAccessKind.Trial, startedAt, endsAt, endsAt - now)
            : new TrialWindow(AppAccessKind.TrialExpired, startedAt, endsAt, TimeSpan.Zero);
    }

    /// <summary>
    /// A new key replaces any earlier one, so older signed records no longer verify. The key is
    /// stored first because WriteTrialAsync reads it back from the store.
    /// </summary>
    private async Task<TrialState> AnchorTrialAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await _secretStore.SetAsync(TrialIntegrityKey, key, cancellationToken).ConfigureAwait(false);
        var state = new TrialState(now, now);
        await WriteTrialAsync(state, cancellationToken).ConfigureAwait(false);
        return state;
    }

    /// <summary>
    /// Base64 never contains '.', so the joined value always splits into exactly two parts when
    /// read.
    /// </summary>
    private async Task WriteTrialAsync(TrialState state, CancellationToken cancellationToken)
    {
        var key = await _secretStore.GetAsync(TrialIntegrityKey, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The trial integrity key is missing.");
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(state, SerializerOptions));
        await _secretStore.SetAsync(
            TrialStateKey,
            $"{payload}.{Sign(key, payload)}",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the anchored trial. Started without a state means the stored state was altered or lost.
    /// </summary>
    private async Task<(bool Started, TrialState? State)> ReadTrialAsync(CancellationToken cancellationToken)
    {
        // Both values absent means no trial was ever anchored. Any other mix is treated as
        // started.
        var stored = await _secretStore.GetAsync(TrialStateKey, cancellationToken).ConfigureAwait(false);
        var key = await _secretStore.GetAsync(TrialIntegrityKey, cancellationToken).ConfigureAwait(false);
        if (stored is null && key is null)
        {
            return (false, null);
        }

        try
        {
            var parts = stored?.Split('.');
            // A missing key, a missing record, a wrong part count or a signature that does not
            // match gives started with no state. FixedTimeEquals also returns false when the
            // lengths differ.
            if (key is null || parts is not { Length: 2 }
                || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Sign(key, parts[0])),
                    Encoding.ASCII.GetBytes(parts[1])))
            {
                return (true, null);
            }

            var state = JsonSerializer.Deserialize<TrialState>(Convert.FromBase64String(parts[0]), SerializerOptions);
            // A record that decodes but has a default start is treated the same as an unreadable
            // one.
            return (true, state is { StartedAtUtc: var startedAt } && startedAt != default ? state : null);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            Trace.TraceWarning("The trial state is unreadable: {0}", exception.Message);
            return (true, null);
        }
    }

    /// <summary>
    /// Returns a base64 HMAC-SHA256 of the UTF-8 payload under the base64-decoded key. A key that
    /// is not valid base64 throws FormatException.
    /// </summary>
    private static string Sign(string key, string payload)
    {
        return Convert.ToBase64String(HMACSHA256.HashData(
            Convert.FromBase64String(key),
            Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Falls back to the local clock when the trusted provider returns no time.
    /// </summary>
    private async Task<DateTimeOffset> GetUtcNowAsync(CancellationToken cancellationToken)
    {
        return await _trustedTimeProvider.GetUtcNowAsync(cancellationToken).ConfigureAwait(false)
            ?? _timeProvider.GetUtcNow();
    }

    private static void OpenInBrowser(Uri uri)
    {
        // Shell execute hands the URI to the system's default handler. The returned process
        // handle, if any, is released at once.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Holds the trial start and the latest time seen; only the latter changes after anchoring.
    /// </summary>
    private sealed record TrialState(DateTimeOffset StartedAtUtc, DateTimeOffset LastObservedAtUtc);

    /// <summary>
    /// Holds the trial part of a status, with Remaining zero unless Kind is Trial.
    /// </summary>
    private sealed record TrialWindow(
        AppAccessKind Kind,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset EndsAtUtc,
        TimeSpan Remaining);
}
