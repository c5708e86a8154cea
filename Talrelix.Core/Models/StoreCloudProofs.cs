/*
 * Abstract base record with an Apple variant carrying signed transaction strings and a Microsoft
 * variant carrying two optional keys.
 */
using System.Collections.Generic;

namespace Talrelix.Core.Models;

public abstract record StoreCloudProof;

public sealed record AppleStoreCloudProof(
    string? SignedTrialTransaction,
    string? SignedSubscriptionTransaction,
    IReadOnlyCollection<string> SignedTopUpTransactions) : StoreCloudProof;

public sealed record MicrosoftStoreCloudProof(
    string? CollectionsKey,
    string? PurchaseKey) : StoreCloudProof;
