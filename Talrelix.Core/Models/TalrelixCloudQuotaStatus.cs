/*
 * Immutable quota snapshot whose computed properties switch from main-allowance figures to top-up
 * figures once the main level is exhausted.
 */
using System;
using System.Text.Json;

namespace Talrelix.Core.Models;

public sealed record TalrelixCloudQuotaStatus(
    bool CanRewrite,
    string SubscriptionState,
    bool IsTrial,
    DateTimeOffset? PeriodEndsAt,
    int UsagePercent,
    string Level,
    bool HasTopUpCredit,
    int TopUpUsagePercent = 0,
    string TopUpLevel = "normal")
{
    /// <summary>
    /// Case-insensitive, so "Exhausted" with top-up credit also switches.
    /// </summary>
    public bool IsUsingTopUp =>
        HasTopUpCredit &&
        string.Equals(Level, "exhausted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: Level "exhausted" with credit and TopUpUsagePercent 30 gives 30; otherwise it gives
    /// UsagePercent.
    /// </summary>
    public int ActiveUsagePercent => IsUsingTopUp
        ? TopUpUsagePercent
        : UsagePercent;

    public string ActiveLevel => IsUsingTopUp
        ? TopUpLevel
        : Level;
}
