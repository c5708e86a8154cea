/*
 * Client contract for the Talrelix account and commerce backend: installation id, email sign-in,
 * products, license lease, trial, checkout and a billing portal link. Sign-in and checkout take
 * two steps: the begin call returns a challenge or session, then its id is passed to the matching
 * status call. The lease and the portal link can be null.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface ITalrelixCommerceService
{
    Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default);
    Task<TalrelixAccountStatus> GetAccountAsync(CancellationToken cancellationToken = default);
    Task<TalrelixSignInChallenge> BeginSignInAsync(
        string email,
        string locale,
        CancellationToken cancellationToken = default);
    Task<TalrelixSignInStatus> GetSignInStatusAsync(
        Guid challengeId,
        CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TalrelixCommerceProduct>> GetCommerceProductsAsync(
        CancellationToken cancellationToken = default);
    Task<TalrelixLicenseLease?> GetLicenseLeaseAsync(CancellationToken cancellationToken = default);
    Task<TalrelixTrialActivation> StartCommerceTrialAsync(
        CancellationToken cancellationToken = default);
    Task<TalrelixCheckoutSession> StartCheckoutAsync(
        string productId,
        string locale,
        CancellationToken cancellationToken = default);
    Task<TalrelixCheckoutStatus> GetCheckoutStatusAsync(
        Guid attemptId,
        CancellationToken cancellationToken = default);
    Task<Uri?> CreateBillingPortalAsync(
        string locale,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// By default the country code is ignored and the plain product list from
    /// GetCommerceProductsAsync is returned; implementations with regional pricing override this.
    /// </summary>
    Task<IReadOnlyList<TalrelixCommerceProduct>> GetLocalizedCommerceProductsAsync(
        string? countryCode,
        CancellationToken cancellationToken = default)
        => GetCommerceProductsAsync(cancellationToken);

    /// <summary>
    /// By default the amount and currency are dropped and an ordinary StartCheckoutAsync call is
    /// made, so the price is whatever that call uses.
    /// </summary>
    Task<TalrelixCheckoutSession> StartLocalizedCheckoutAsync(
        string productId,
        string locale,
        long amountMinor,
        string currency,
        CancellationToken cancellationToken = default)
        => StartCheckoutAsync(productId, locale, cancellationToken);
}
