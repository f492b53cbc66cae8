using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Input for a catalog product. Lists start empty, not null, so callers can add to them directly.
/// </summary>
public class CatalogProductInput
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public int? CategoryId { get; set; }
    public string? Brand { get; set; }
    public string? Sku { get; set; }
    public int MinOrderQuantity { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public string? MainImageUrl { get; set; }
    public decimal? SuggestedPrice { get; set; }
    public decimal? UnitPriceConsumer { get; set; }
    public decimal? UnitPriceSeller { get; set; }
    public UnitPriceDisplay UnitPriceDisplay { get; set; } = UnitPriceDisplay.None;
    public List<string> Gallery { get; set; } = new();
    public List<ProductSpecInput> Specs { get; set; } = new();
    public List<CatalogOptionInput> Options { get; set; } = new();
}

/// <summary>
/// One option as a name and value pair. As a record, two options with the same name and value are
/// equal.
/// </summary>
public record CatalogOptionInput(string Name, string Value);
