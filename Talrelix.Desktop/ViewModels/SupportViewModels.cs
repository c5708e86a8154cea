/*
 * Two immutable records pairing a provider id or feedback category with display text.
 */
using Talrelix.Core.Models;

namespace Talrelix.Desktop.ViewModels;

public sealed record AiProviderOption(string Id, string DisplayName, bool IsRecommended);

public sealed record FeedbackCategoryOption(FeedbackCategory Category, string Label);
