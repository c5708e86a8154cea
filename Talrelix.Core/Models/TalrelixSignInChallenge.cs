/*
 * Immutable sign-in challenge, identified by a Guid and valid until its expiry time.
 */
using System;
using System.Text.Json;

namespace Talrelix.Core.Models;

public sealed record TalrelixSignInChallenge(
    Guid ChallengeId,
    DateTimeOffset ExpiresAt);
