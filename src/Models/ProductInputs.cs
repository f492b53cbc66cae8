using WebApplication6.Shop.Domain;

// The services that save products (ProductAdminService, ProductExcelService, CatalogAdminService)
// import only Domain and Data, so their inputs live in the Services namespace.
namespace WebApplication6.Shop.Services;

/// <summary>
/// Input for saving a seller's product. Lists start empty, not null, so callers can add to them
/// directly.
/// </summary>
public class ProductInput
{
    public int Id { get; set; }
    public int? CatalogProductId { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>A blank slug is made from the title.</summary>
    public string? Slug { get; set; }
    public int? CategoryId { get; set; }
    public string? Sku { get; set; }
    public string? Brand { get; set; }
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public string? MainImageUrl { get; set; }
    public decimal Price { get; set; }
    public decimal? UnitPriceConsumer { get; set; }
    public decimal? UnitPriceSeller { get; set; }
    public UnitPriceDisplay UnitPriceDisplay { get; set; }
    public int DiscountPercent { get; set; }
    public DateTime? DiscountStartUtc { get; set; }
    public DateTime? DiscountEndUtc { get; set; }
    public int Stock { get; set; }
    public decimal ShippingCost { get; set; }
    public int DeliveryDays { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Applied only for an admin.</summary>
    public bool IsFeatured { get; set; }
    /// <summary>Applied only for an admin; null keeps the stored or catalog minimum.</summary>
    public int? MinOrderQuantity { get; set; }
    public List<string> Gallery { get; set; } = new();
    public List<ProductSpecInput> Specs { get; set; } = new();
    public List<ProductVariantInput> Variants { get; set; } = new();
}

/// <summary>One technical specification as a name and value pair.</summary>
public record ProductSpecInput(string Name, string Value);

/// <summary>One variant of a product; Id 0 is a new variant.</summary>
public record ProductVariantInput(
    int Id,
    string AttributeName,
    string AttributeValue,
    string? Sku,
    decimal PriceDelta,
    int Stock,
    bool IsActive);
