/*
 * Immutable license lease record; the access window bounds are nullable, and the installation and
 * account IDs default to Guid.Empty when omitted.
 */
namespace Talrelix.Core.Models;

public sealed record TalrelixLicenseLease(
    string Token,
    DateTimeOffset ExpiresAt,
    string AccessSource,
    bool HasAppAccess,
    bool HasCloudAccess,
    string ProductId,
    DateTimeOffset? AccessStartsAt,
    DateTimeOffset? AccessEndsAt,
    Guid InstallationId = default,
    Guid AccountId = default);
