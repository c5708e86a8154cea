/*
 * Immutable record of an installation's app and cloud access, where that access comes from and
 * when it ends.
 */
using System;
using System.Text.Json;

namespace Talrelix.Core.Models;

public sealed record TalrelixCloudAccessStatus(
    Guid InstallationId,
    string AccessSource,
    bool HasAppAccess,
    bool HasCloudAccess,
    DateTimeOffset? AccessEndsAt)
{
    /// <summary>
    /// Ordinal comparison, so only the exact lowercase "complimentary" counts.
    /// </summary>
    public bool IsComplimentary =>
        string.Equals(
            AccessSource,
            "complimentary",
            StringComparison.Ordinal);
}
