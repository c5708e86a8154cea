/*
 * Two optional service tickets, each paired with an expiry time, plus an optional publisher user
 * ID.
 */
using System;

namespace Talrelix.Core.Models;

public sealed record MicrosoftStoreServiceTickets(
    string? CollectionsServiceTicket,
    DateTimeOffset CollectionsExpiresAt,
    string? PurchaseServiceTicket,
    DateTimeOffset PurchaseExpiresAt,
    string? PublisherUserId);
