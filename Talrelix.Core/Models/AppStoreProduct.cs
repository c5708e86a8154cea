/*
 * Holds a store product's id, display name, description and price as an immutable record for
 * display. The price is kept only as text that is already formatted, so no numeric amount or
 * currency is kept here.
 */
namespace Talrelix.Core.Models;

/// <summary>
/// Lightweight representation of a store product for UI purposes.
/// </summary>
public sealed record AppStoreProduct
{
    /// <summary>
    /// All four values are non-nullable strings, and the constructor stores them as given without
    /// checking for null or empty text.
    /// </summary>
    public AppStoreProduct(
        string ProductId,
        string DisplayName,
        string Description,
        string FormattedPrice)
    {
        this.ProductId = ProductId;
        this.DisplayName = DisplayName;
        this.Description = Description;
        this.FormattedPrice = FormattedPrice;
    }

    public string ProductId { get; init; }

    public string DisplayName { get; init; }

    public string Description { get; init; }

    public string FormattedPrice { get; init; }

    public void Deconstruct(
        out string ProductId,
        out string DisplayName,
        out string Description,
        out string FormattedPrice)
    {
        ProductId = this.ProductId;
        DisplayName = this.DisplayName;
        Description = this.Description;
        FormattedPrice = this.FormattedPrice;
    }
}
