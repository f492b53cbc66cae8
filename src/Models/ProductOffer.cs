using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;

namespace WebApplication6.Shop.Models;

/// <summary>One seller's offer for a product, shown on the product page.</summary>
public class ProductOffer
{
	/// <summary>The sibling product's own id, used to build its detail URL.</summary>
	public int ProductId { get; init; }

	/// <summary>The seller's id, linking the "Sold by" label to /shop/{id}/{slug}.</summary>
	public int? SellerId { get; init; }

	/// <summary>
	/// Null or whitespace shows as the main-shop label through SellerLabel, and ShopUrl is built
	/// from that label.
	/// </summary>
	public string? SellerName { get; init; }

	/// <summary>The seller's minimum order amount. 0 when unset (no minimum).</summary>
	public decimal MinOrderAmount { get; init; }

	/// <summary>
	/// The base price before any discount. FinalPrice is the amount after it.
	/// </summary>
	public decimal Price { get; init; }

	/// <summary>The sibling product's slug, used to build its detail URL.</summary>
	public string Slug { get; init; } = string.Empty;

	public int DiscountPercent { get; init; }

	/// <summary>
	/// Compared against DateTime.UtcNow, so it must hold a UTC time. A local time would shift the
	/// window.
	/// </summary>
	public DateTime? DiscountStartUtc { get; init; }

	public DateTime? DiscountEndUtc { get; init; }

	/// <summary>Consumer unit price.</summary>
	public decimal? UnitPriceConsumer { get; init; }

	/// <summary>Seller unit price.</summary>
	public decimal? UnitPriceSeller { get; init; }

	/// <summary>Which unit prices are displayed for this item.</summary>
	public UnitPriceDisplay UnitPriceDisplay { get; init; }

	/// <summary>Units available for purchase (0 = out of stock).</summary>
	public int Stock { get; init; }

	/// <summary>Shipping cost the seller set on the product.</summary>
	public decimal ShippingCost { get; init; }

	/// <summary>Estimated delivery time in days.</summary>
	public int DeliveryDays { get; init; }

	/// <summary>Average approved star rating (1–5); 0 when no ratings yet.</summary>
	public double RatingAverage { get; init; }

	/// <summary>Approved star-rating count.</summary>
	public int RatingCount { get; init; }

	/// <summary>Whether this offer is the selected one.</summary>
	public bool IsSelected { get; set; }

	/// <summary>Whether this offer is the best among the same-named offers.</summary>
	public bool IsBestOffer { get; set; }

	/// <summary>Seller name with the main-shop fallback, for display ("فروشگاه اصلی" when unset).</summary>
	public string SellerLabel =>
		string.IsNullOrWhiteSpace(SellerName) ? "فروشگاه اصلی" : SellerName!;

	/// <summary>Public URL of the seller's shop, e.g. /shop/15/فروشگاه-اصلی.</summary>
	public string ShopUrl => ShopUrls.Shop(SellerId, SellerLabel);

	/// <summary>Public detail URL, e.g. /product/5/دوربین-عکاسی-دیجیتال.</summary>
	public string Url => ShopUrls.Product(ProductId, Slug);

	/// <summary>
	/// The discount window is inclusive at both ends, and a null bound leaves that side open. A
	/// percent of zero or less never counts as a discount. The clock is read on every access, so
	/// two reads can disagree at a boundary.
	/// </summary>
	public bool HasDiscount =>
		DiscountPercent > 0 &&
		(DiscountStartUtc is null || DiscountStartUtc <= DateTime.UtcNow) &&
		(DiscountEndUtc is null || DiscountEndUtc >= DateTime.UtcNow);

	/// <summary>
	/// The result is rounded to whole units with decimal's default midpoint-to-even rule. For
	/// example, 1250 at 15% gives 1250 × 85 / 100 = 1062.5, which rounds to 1062.
	/// </summary>
	public decimal FinalPrice => HasDiscount
		? Math.Round(Price * (100 - DiscountPercent) / 100m, 0)
		: Price;

	/// <summary>True when the product has no sellable units left.</summary>
	public bool IsOutOfStock => Stock <= 0;

	/// <summary>The unit price lines to display, according to UnitPriceDisplay.</summary>
	public IReadOnlyList<UnitPriceLine> UnitPriceLines =>
		UnitPrices.Lines(UnitPriceDisplay, UnitPriceConsumer, UnitPriceSeller);
}
