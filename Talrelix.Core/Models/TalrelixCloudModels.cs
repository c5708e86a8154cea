/*
 * Gathers shared identifier strings, access-source codes, application metadata constants and enums
 * for purchases, access, updates, feedback, store platforms and subscriptions.
 */
namespace Talrelix.Core.Models;

public static class AiProviderIds
{
    public const string AppleIntelligence = "apple-intelligence";
    public const string OpenAi = "openai";
    public const string LmStudio = "lm-studio";
    public const string TalrelixCloud = "talrelix-cloud";
}

public enum AppPurchaseResultKind
{
    Purchased,
    Cancelled,
    Pending,
    NotFound,
    Failed,
    Unavailable,
}

public enum AppUpdatePlatform
{
    MacOs,
    Windows,
}

/// <summary>
/// Access levels from trial states through purchase, subscription and complimentary access.
/// </summary>
public enum AppAccessKind
{
    TrialNotStarted,
    Trial,
    TrialExpired,
    Purchased,
    PurchasedSupporter,
    Subscribed,
    Complimentary,
}

public enum AppPurchaseChannel
{
    Store,
    Direct,
}

/// <summary>
/// String codes naming where cloud access comes from, with None for no source.
/// </summary>
public static class TalrelixCloudAccessSources
{
    public const string None = "none";
    public const string StoreTrial = "store_trial";
    public const string PaidStore = "paid_store";
    public const string Complimentary = "complimentary";
}

public enum FeedbackCategory
{
    Suggestion,
    Bug,
}

/// <summary>
/// Unavailable is the first member, so it is the default value of this enum.
/// </summary>
public enum CloudStorePlatform
{
    Unavailable,
    Apple,
    Microsoft,
}

/// <summary>
/// Missing is the zero value, so an unset state defaults to it.
/// </summary>
public enum CloudSubscriptionState
{
    Missing,
    Active,
    Canceling,
    GracePeriod,
    Expired,
    Revoked,
}

public static class TalrelixApplicationInfo
{
    public const string Name = "Talrelix";
    public const string BundleIdentifier = "com.example.rewrite";
    public const string Description =
        "A cross-platform desktop utility for transforming and generating text with AI.";
}
