/*
 * Defines the display models for the home page and product lists. ProductCard holds a product's
 * display data and derives its discount state, final price, stock flag and URL, plus per-unit
 * price lines through UnitPrices and ShopUrls. CategoryCard and ProductRowModel group cards for
 * display. HomeViewModel bundles the sliders, categories and product rows of the home page, and
 * each of its lists defaults to empty.
 */
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;

namespace WebApplication6.Shop.Models;

/// <summary>کارت محصول برای نمایش در لیست‌ها (نسخهٔ مدرن).</summary>
public class ProductCard
{
    public int Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public string? ImageUrl { get; init; }
    public decimal Price { get; init; }
    public int DiscountPercent { get; init; }
    public DateTime? DiscountStartUtc { get; init; }
    public DateTime? DiscountEndUtc { get; init; }
    public decimal? UnitPriceConsumer { get; init; }
    public decimal? UnitPriceSeller { get; init; }
    public UnitPriceDisplay UnitPriceDisplay { get; init; }
    public int Stock { get; init; }
    public int ViewCount { get; init; }
    public int SoldCount { get; init; }
    public string? CategoryName { get; init; }
    public string? SellerName { get; init; }
    public DateTime CreatedUtc { get; init; }
    public double RatingAverage { get; init; }
    public int RatingCount { get; init; }

    /// <summary>تعداد فروشندگان این محصول (پیش‌فرض ۱ وقتی پر نشده).</summary>
    public int OfferCount { get; set; } = 1;

    /// <summary>شناسهٔ محصول در کاتالوگ — کلید مشترک آفر.</summary>
    public int? CatalogProductId { get; init; }

    /// <summary>آیا فروشندهٔ دیگری هم همین محصول را می‌فروشد؟</summary>
    public bool HasOtherSellers => OfferCount > 1;

    /// <summary>آدرس صفحهٔ محصول با اسلاگ — برای همهٔ کارت‌ها یکسان.</summary>
    public string Url => ShopUrls.Product(Id, Slug);

    /// <summary>
    /// A discount applies only when its percent is positive and the current UTC time falls inside
    /// the optional window. A missing start or end leaves that side open. The check runs on every
    /// read, so the result can change over time.
    /// </summary>
    public bool HasDiscount
    {
        get
        {
            if (DiscountPercent <= 0) return false;
            if (DiscountStartUtc is { } s && s > DateTime.UtcNow) return false;
            if (DiscountEndUtc is { } e && e < DateTime.UtcNow) return false;
            return true;
        }
    }

    public decimal FinalPrice
    {
        get
        {
            if (!HasDiscount) return Price;
            // Rounds to whole units with Math.Round's default to-even rule. For example, price
            // 125000 at 15% gives 125000 × 85 / 100 = 106250, and price 999 at 33% gives 669.33,
            // which becomes 669.
            return Math.Round(Price * (100 - DiscountPercent) / 100m, 0);
        }
    }

    /// <summary>
    /// Zero and negative stock both count as out of stock.
    /// </summary>
    public bool IsOutOfStock => Stock <= 0;

    /// <summary>خطوط قیمت هر عدد محصول — حالت نمایش با UnitPriceDisplay.</summary>
    public IReadOnlyList<UnitPriceLine> UnitPriceLines =>
        UnitPrices.Lines(UnitPriceDisplay, UnitPriceConsumer, UnitPriceSeller);

    /// <summary>درصد تخفیف محاسبه‌شده از قیمت‌های هر عدد.</summary>
    public int UnitDiscountPercent =>
        UnitPrices.DiscountPercent(UnitPriceConsumer, UnitPriceSeller);
}

public record CategoryCard(int Id, string Name, string Slug, string? ImageUrl, string? IconEmoji, int ProductCount);

public record ProductRowModel(string Title, string? MoreUrl, IReadOnlyList<ProductCard> Products);

public class HomeViewModel
{
    public IReadOnlyList<Slider> Sliders { get; init; } = Array.Empty<Slider>();
    public IReadOnlyList<CategoryCard> Categories { get; init; } = Array.Empty<CategoryCard>();
    public IReadOnlyList<ProductCard> Newest { get; init; } = Array.Empty<ProductCard>();
    public IReadOnlyList<ProductCard> RecentlySold { get; init; } = Array.Empty<ProductCard>();
    public IReadOnlyList<ProductCard> MostViewed { get; init; } = Array.Empty<ProductCard>();
    public IReadOnlyList<ProductCard> Featured { get; init; } = Array.Empty<ProductCard>();
    public IReadOnlyList<ProductCard> Discounted { get; init; } = Array.Empty<ProductCard>();
    public IReadOnlyList<ProductCard> Amazing { get; init; } = Array.Empty<ProductCard>();
}
