using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;

namespace WebApplication6.Shop.Models;

/// <summary>One selectable variant group, e.g. color with its available values.</summary>
public record VariantGroup(string Name, IReadOnlyList<ProductVariant> Values);

/// <summary>
/// Offers drives HasOtherSellers, BestOffer and SiblingProductIds, so these stay empty or null
/// until the offer list is filled in.
/// </summary>
public class ProductDetailsViewModel
{
	/// <summary>
	/// Must be set by whoever builds the model, because SiblingProductIds reads Product.Id when
	/// there are no offers.
	/// </summary>
	public Product Product { get; init; } = null!;
	public IReadOnlyList<string> Gallery { get; init; } = Array.Empty<string>();
	public IReadOnlyList<VariantGroup> VariantGroups { get; init; } = Array.Empty<VariantGroup>();
	public IReadOnlyList<ProductCard> Related { get; init; } = Array.Empty<ProductCard>();
	public IReadOnlyList<Category> Breadcrumb { get; init; } = Array.Empty<Category>();

	/// <summary>Seller name for the "Sold by" label; null when the product has no seller name.</summary>
	public string? SellerName { get; init; }

	/// <summary>Seller id linking /shop/{id}/{slug}; null when no seller.</summary>
	public int? SellerId { get; init; }

	/// <summary>Seller name with the main-shop fallback, for display.</summary>
	public string SellerLabel => string.IsNullOrWhiteSpace(SellerName) ? "فروشگاه اصلی" : SellerName!;

	/// <summary>Public URL of the seller's shop, e.g. /shop/15/فروشگاه-اصلی.</summary>
	public string ShopUrl => ShopUrls.Shop(SellerId, SellerLabel);

	/// <summary>True when more than one seller offers a same-named product.</summary>
	public bool HasOtherSellers => Offers.Count > 1;

	/// <summary>The best offer (flagged in the controller), or null when no offers.</summary>
	public ProductOffer? BestOffer => Offers.FirstOrDefault(o => o.IsBestOffer);

	/// <summary>
	/// Every sibling product id in offer order. Holds only the current product's id when
	/// there are no offers.
	/// </summary>
	public IReadOnlyList<int> SiblingProductIds =>
		Offers.Count == 0 ? new[] { Product.Id } : Offers.Select(o => o.ProductId).ToList();

	/// <summary>Sellers' offers on same-named products, in offer order.</summary>
	public IReadOnlyList<ProductOffer> Offers { get; init; } = Array.Empty<ProductOffer>();

	/// <summary>The seller's minimum order amount. 0 when unset.</summary>
	public decimal SellerMinOrderAmount { get; init; }

	/// <summary>Whether this product is already in the current cart.</summary>
	public bool IsInCart { get; init; }

	/// <summary>Same view model, reflecting whether this product is already in the current cart.</summary>
	public ProductDetailsViewModel WithInCart(bool inCart)
	{
		// An unchanged flag returns the same instance, so callers must not assume a copy.
		if (inCart == IsInCart)
			return this;
		// The copy lists every init property by hand. A property added to the class must be added
		// here too, or it resets to its default in the copy.
		return new ProductDetailsViewModel
		{
			Product = Product,
			Gallery = Gallery,
			VariantGroups = VariantGroups,
			Related = Related,
			Breadcrumb = Breadcrumb,
			SellerName = SellerName,
			SellerId = SellerId,
			SellerMinOrderAmount = SellerMinOrderAmount,
			IsInCart = inCart,
			Offers = Offers
		};
	}
}
