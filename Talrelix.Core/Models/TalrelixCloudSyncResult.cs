/*
 * Immutable sync outcome: subscription state, trial flag, period end and number of top-ups added.
 */
using System;
using System.Text.Json;

namespace Talrelix.Core.Models;

public sealed record TalrelixCloudSyncResult(
    string SubscriptionState,
    bool IsTrial,
    DateTimeOffset? PeriodEndsAt,
    int AddedTopUps);
