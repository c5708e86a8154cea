/*
 * Immutable sign-in state: a signed-in flag plus an optional account id and email.
 */
using System;
using System.Text.Json;

namespace Talrelix.Core.Models;

public sealed record TalrelixAccountStatus(
    bool IsSignedIn,
    Guid? AccountId,
    string? Email);
