/*
 * Manages a signed-in user's shopping cart, stored as cart rows in the database through the EF
 * Core context. GetAsync reads the rows and keeps only those whose product is active and whose
 * seller is absent or approved. It prices the kept rows, adds per-seller shipping through
 * CalculateShippingAsync and applies a coupon through ValidateCouponAsync. AddAsync and
 * SetQuantityAsync check the product's minimum order quantity and its stock before they save a
 * quantity. RemoveAsync, ClearAsync and CountAsync work on the cart rows directly, and CountAsync
 * uses the same visibility filter as GetAsync. Shop-wide values such as the site name, the
 * official minimum order amount and the shipping amounts come from SettingsService.
 */
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

public class CartService
{
    private readonly ShopDbContext _db;
    private readonly SettingsService _settings;

    public CartService(ShopDbContext db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// سبد خرید فعلی کاربر همراه با محاسبه حمل و نقل و تخفیف کد تخفیف.
    /// </summary>
    public async Task<CartViewModel> GetAsync(int userId, string? couponCode = null,
        CancellationToken ct = default)
    {
        // All of the user's rows are loaded untracked, together with their product, seller and
        // variant, and are ordered by Id so the lines keep a stable order. Visibility filtering
        // happens afterwards in memory, so hidden rows are still read here.
        var items = await _db.CartItems.AsNoTracking()
            .Where(c => c.UserId == userId)
            .Include(c => c.Product).ThenInclude(p => p.Seller)
            .Include(c => c.Variant)
            .OrderBy(c => c.Id)
            .ToListAsync(ct);

        var siteName = await _settings.GetSiteNameAsync(ct);
        // در صورت نبودن فروشنده، فرض بر فروشنده رسمی است.
        var officialName = siteName;
        // The setting defaults to 0 when it is absent. It is used for lines whose product has no
        // seller.
        var officialMinOrder = await _settings.GetDecimalAsync("Orders:OfficialMinOrderAmount", 0m, ct);

        // Rows for inactive products or for sellers that are not approved stay in the database,
        // but they take no part in the lines, the subtotal, shipping or the coupon check.
        var visibleItems = items.Where(i => i.Product.IsActive
            && (i.Product.SellerId == null || i.Product.Seller?.Status == SellerStatus.Approved));

        // The variant's PriceDelta is added to both the base price and the final price. For
        // example, Price 100000, FinalPrice 90000 and delta 5000 give BasePrice 105000 and
        // UnitPrice 95000. Stock comes from the variant when the row has one.
        var lines = visibleItems.Select(i => new CartLine
        {
            Id = i.Id,
            ProductId = i.ProductId,
            Title = i.Product.Title,
            Slug = i.Product.Slug,
            ImageUrl = i.Product.MainImageUrl,
            VariantId = i.VariantId,
            VariantLabel = i.Variant is null ? null : $"{i.Variant.AttributeName}: {i.Variant.AttributeValue}",
            BasePrice = i.Product.Price + (i.Variant?.PriceDelta ?? 0),
            UnitPrice = i.Product.FinalPrice + (i.Variant?.PriceDelta ?? 0),
            Quantity = i.Quantity,
            AvailableStock = i.Variant != null ? i.Variant.Stock : i.Product.Stock,
            MinOrderQuantity = i.Product.EffectiveMinOrderQuantity,
            SellerId = i.Product.SellerId,
            SellerName = i.Product.Seller?.ShopName ?? officialName,
            SellerMinOrderAmount = i.Product.Seller?.MinOrderAmount ?? officialMinOrder,
            ShippingCost = i.Product.ShippingCost,
            DeliveryDays = i.Product.DeliveryDays
        }).ToList();

        // The subtotal drives both the free-shipping threshold and the coupon's minimum-order
        // check.
        var subTotal = lines.Sum(l => l.LineTotal);
        var shipping = await CalculateShippingAsync(lines, subTotal, ct);

        decimal discount = 0;
        string? couponError = null;
        // A failed coupon leaves the discount at 0 and passes its message on through CouponError.
        // A blank code skips validation entirely.
        if (!string.IsNullOrWhiteSpace(couponCode))
        {
            var (ok, discountAmount, err) = await ValidateCouponAsync(couponCode, userId, subTotal, ct);
            discount = ok ? discountAmount : 0;
            couponError = err;
        }

        return new CartViewModel
        {
            Lines = lines,
            ShippingCost = shipping,
            DiscountAmount = discount,
            CouponCode = discount > 0 ? couponCode!.Trim().ToUpperInvariant() : null,
            CouponError = couponError
        };
    }

    /// <summary>
    /// Returns 0 for an empty cart, or when a positive Shipping:FreeThreshold is met by the
    /// subtotal. Otherwise lines are grouped by seller, with official-store lines under key 0, and
    /// each group pays its highest ShippingCost. A group whose costs are all 0 pays
    /// Shipping:DefaultCost instead. Example: seller lines costing 20000 and 35000 give 35000,
    /// official lines at 0 with a default of 30000 give 30000, and the total is 65000.
    /// </summary>
    private async Task<decimal> CalculateShippingAsync(IReadOnlyList<CartLine> lines, decimal subTotal, CancellationToken ct)
    {
        if (lines.Count == 0) return 0;

        var freeThreshold = await _settings.GetDecimalAsync("Shipping:FreeThreshold", 0m, ct);
        // A threshold of 0 or less turns free shipping off.
        if (freeThreshold > 0 && subTotal >= freeThreshold) return 0;

        var fallback = await _settings.GetDecimalAsync("Shipping:DefaultCost", 0m, ct);

        // هزینه حمل هر فروشنده جداگانه محاسبه می‌شود
        return lines.GroupBy(l => l.SellerId ?? 0).Sum(g =>
        {
            var cost = g.Max(l => l.ShippingCost);
            return cost > 0 ? cost : fallback;
        });
    }

    /// <returns>ok, پیام خطا (null = موفق)</returns>
    public async Task<(bool ok, string? error)> AddAsync(int userId, int productId, int? variantId, int quantity, CancellationToken ct = default)
    {
        // The requested amount is held to 1..50. The saved quantity can still end up higher, once
        // an existing row's quantity and the minimum order quantity are added.
        quantity = Math.Clamp(quantity, 1, 50);

        // The product must be active and either have no seller or belong to an approved seller.
        // Variants are loaded for the checks that follow.
        var product = await _db.Products.Include(p => p.Variants)
            .FirstOrDefaultAsync(p => p.Id == productId && p.IsActive
                && (p.SellerId == null || p.Seller!.Status == SellerStatus.Approved), ct);
        if (product is null) return (false, "محصول یافت نشد.");

        ProductVariant? variant = null;
        // When the product has any active variant, the caller must pick one. A given variant id
        // must name an active variant of this product.
        if (variantId is not null)
        {
            variant = product.Variants.FirstOrDefault(v => v.Id == variantId && v.IsActive);
            if (variant is null) return (false, "تنوع انتخاب‌شده معتبر نیست.");
        }
        else if (product.Variants.Any(v => v.IsActive))
        {
            return (false, "لطفاً یکی از گزینه‌های محصول را انتخاب کنید.");
        }

        // Stock is taken from the variant when one is chosen, otherwise from the product.
        var stock = variant?.Stock ?? product.Stock;
        if (stock <= 0) return (false, "موجودی این محصول تمام شده است.");

        var minQty = product.EffectiveMinOrderQuantity;
        // Stock below the minimum order quantity makes the item impossible to order, so it is
        // rejected before the cart is touched.
        if (stock < minQty) return (false, $"حداقل سفارش این کالا {minQty} عدد است ولی موجودی کافی نیست.");

        // An existing row matches on user, product and variant, including a null variant. Repeated
        // adds therefore accumulate in one row.
        var existing = await _db.CartItems.FirstOrDefaultAsync(
            c => c.UserId == userId && c.ProductId == productId && c.VariantId == variantId, ct);

        // حداقل تعداد سفارش محصول رعایت می‌شود — حتی اگر کاربر تعداد کمتری درخواست کند
        var newQty = (existing?.Quantity ?? 0) + quantity;
        // Example: minimum 5, no existing row and a request for 2 gives 5.
        if (newQty < minQty) newQty = minQty;

        // The combined quantity, existing plus requested, must fit within stock. Otherwise nothing
        // is saved.
        if (newQty > stock)
            return (false, $"بیشتر از موجودی انبار ({stock} عدد) نمی‌توانید سفارش دهید.");

        if (existing is null)
            _db.CartItems.Add(new CartItem { UserId = userId, ProductId = productId, VariantId = variantId, Quantity = newQty });
        else
            existing.Quantity = newQty;

        await _db.SaveChangesAsync(ct);
        return (true, null);
    }

    /// <summary>
    /// A quantity of 0 or less deletes the row. The row must belong to the user, so another user's
    /// cart item id reports that the item is not in the cart.
    /// </summary>
    public async Task<(bool ok, string? error)> SetQuantityAsync(int userId, int cartItemId, int quantity, CancellationToken ct = default)
    {
        var item = await _db.CartItems.Include(c => c.Product).Include(c => c.Variant)
            .FirstOrDefaultAsync(c => c.Id == cartItemId && c.UserId == userId, ct);
        if (item is null) return (false, "این کالا در سبد شما نیست.");

        if (quantity <= 0)
        {
            _db.CartItems.Remove(item);
            await _db.SaveChangesAsync(ct);
            return (true, null);
        }

        var minQty = item.Product.EffectiveMinOrderQuantity;
        if (quantity < minQty) return (false, $"حداقل سفارش این کالا {minQty} عدد است.");

        var stock = item.Variant?.Stock ?? item.Product.Stock;
        if (quantity > stock) return (false, $"موجودی انبار {stock} عدد است.");

        // After the minimum and stock checks, the quantity is capped at 50 or at the minimum if
        // that is larger. Example: minimum 1, stock 100 and a request for 80 stores 50. Minimum 60
        // and a request for 70 stores 60.
        item.Quantity = Math.Min(quantity, Math.Max(50, minQty));
        await _db.SaveChangesAsync(ct);
        return (true, null);
    }

    public async Task RemoveAsync(int userId, int cartItemId, CancellationToken ct = default)
    {
        // ExecuteDeleteAsync deletes in the database without the change tracker or SaveChanges. An
        // id that does not match the user deletes nothing and raises no error.
        await _db.CartItems.Where(c => c.Id == cartItemId && c.UserId == userId).ExecuteDeleteAsync(ct);
    }

    public async Task ClearAsync(int userId, CancellationToken ct = default)
    {
        await _db.CartItems.Where(c => c.UserId == userId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Returns the total of the quantities, not the number of rows, over the same visible products
    /// as GetAsync. The cast to int? makes an empty sum null, which becomes 0.
    /// </summary>
    public async Task<int> CountAsync(int userId, CancellationToken ct = default)
    {
        return await _db.CartItems
            .Where(c => c.UserId == userId && c.Product.IsActive
                && (c.Product.SellerId == null || c.Product.Seller!.Status == SellerStatus.Approved))
            .SumAsync(c => (int?)c.Quantity, ct) ?? 0;
    }

    public async Task<(bool ok, decimal discountAmount, string? error)> ValidateCouponAsync(
        string code, int userId, decimal subTotal, CancellationToken ct = default)
    {
        // The code is trimmed and upper-cased, so " save10 " matches a coupon stored as SAVE10.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(code)) return (false, 0, "کد تخفیف را وارد کنید.");

        var coupon = await _db.Coupons.AsNoTracking().FirstOrDefaultAsync(c => c.Code == code, ct);
        if (coupon is null || !coupon.IsActive) return (false, 0, "کد تخفیف معتبر نیست.");

        var now = DateTime.UtcNow;
        // Start and expiry times are compared with the current UTC time, and a null bound means no
        // limit on that side.
        if (coupon.StartUtc is not null && coupon.StartUtc > now) return (false, 0, "این کد تخفیف هنوز فعال نشده است.");
        if (coupon.ExpiresUtc is not null && coupon.ExpiresUtc < now) return (false, 0, "مهلت استفاده از این کد تخفیف تمام شده است.");
        // A UsageLimit or MinOrderAmount of 0 or less means that check is skipped.
        if (coupon.UsageLimit > 0 && coupon.UsedCount >= coupon.UsageLimit) return (false, 0, "ظرفیت استفاده از این کد تخفیف تکمیل شده است.");
        if (coupon.MinOrderAmount > 0 && subTotal < coupon.MinOrderAmount)
            return (false, 0, $"این کد برای سبد بالای {coupon.MinOrderAmount:N0} تومان است.");

        if (coupon.PerUserLimit > 0)
        {
            // Past usages are counted per user only when a per-user limit is set.
            var usedByUser = await _db.CouponUsages.CountAsync(u => u.CouponId == coupon.Id && u.UserId == userId, ct);
            if (usedByUser >= coupon.PerUserLimit) return (false, 0, "شما قبلاً از این کد تخفیف استفاده کرده‌اید.");
        }

        // A positive FixedAmount wins over Percent. Otherwise the percentage is rounded to whole
        // units, for example 10% of 1234567 is 123456.7, which becomes 123457.
        decimal discount = coupon.FixedAmount > 0
            ? coupon.FixedAmount
            : Math.Round(subTotal * coupon.Percent / 100m, 0);

        // MaxDiscount caps only percentage coupons. For example, 123457 with a MaxDiscount of
        // 100000 becomes 100000.
        if (coupon.FixedAmount <= 0 && coupon.MaxDiscount > 0)
            discount = Math.Min(discount, coupon.MaxDiscount);

        discount = Math.Min(discount, subTotal); // تخفیف نباید بیشتر از جمع سبد باشد
        // This catches a 0% coupon and an empty cart, where the subtotal cap brings the discount
        // down to 0.
        if (discount <= 0) return (false, 0, "این کد روی سبد فعلی تخفیفی ندارد.");

        return (true, discount, null);
    }
}
