using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;

namespace WebApplication6.Shop.Models;

/// <summary>A selectable value of a facet, e.g. brand "Sony" with 12 matching products.</summary>
public record FacetValue(string Value, int Count, bool Selected)
{
	/// <summary>
	/// The facet name prefix keeps equal values in different facets apart, e.g. "brand:Sony" and
	/// "color:Sony" are two distinct keys.
	/// </summary>
	public string Key(string facetName) => $"{facetName}:{Value}";
}

/// <summary>A filter group: a specification (brand/color/...) or an attribute.</summary>
public record FilterFacet(string Name, IReadOnlyList<FacetValue> Values);

public class ProductListViewModel
{
	public IReadOnlyList<ProductCard> Products { get; init; } = Array.Empty<ProductCard>();
	public IReadOnlyList<CategoryCard> Categories { get; init; } = Array.Empty<CategoryCard>();
	public IReadOnlyList<FilterFacet> Facets { get; init; } = Array.Empty<FilterFacet>();
	public IReadOnlyList<string> SelectedAttributes { get; init; } = Array.Empty<string>();
	public Category? CurrentCategory { get; init; }
	public string? Query { get; init; }
	public ProductSort Sort { get; init; }
	public decimal? MinPrice { get; init; }
	public decimal? MaxPrice { get; init; }
	public bool OnlyAvailable { get; init; }
	public bool OnlyDiscounted { get; init; }
	public int Page { get; init; } = 1;
	public int PageSize { get; init; } = 24;
	public int TotalCount { get; init; }
	/// <summary>
	/// Rounds up so a partial last page counts, e.g. 50 products at 24 per page gives 3 pages. Zero
	/// products gives 0 pages, and a PageSize of zero or less falls back to 1.
	/// </summary>
	public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;
	/// <summary>Seller context for /shop/{id}/{slug}; null for the main shop listing.</summary>
	public ShopCard? CurrentShop { get; init; }
}

/// <summary>Public card for a seller's shop.</summary>
public class ShopCard
{
	public int Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public string? LogoUrl { get; init; }
	public string? Description { get; init; }
	public string? City { get; init; }
	public string? Province { get; init; }

	/// <summary>Public URL of the shop, e.g. /shop/15/فروشگاه-اصلی.</summary>
	public string Url => ShopUrls.Shop(Id, Name);

	public string? Location
	{
		get
		{
			// Blank parts are dropped before joining with the Persian comma, so a missing city
			// leaves no stray separator. Null, not an empty string, comes back when both are
			// blank.
			var parts = new[] { City, Province }.Where(s => !string.IsNullOrWhiteSpace(s));
			var joined = string.Join("، ", parts);
			return joined.Length > 0 ? joined : null;
		}
	}
}
