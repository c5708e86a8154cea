/*
 * Immutable record holding the start and end times of an activated trial.
 */
namespace Talrelix.Core.Models;

public sealed record TalrelixTrialActivation(
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt);
