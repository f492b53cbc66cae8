/*
 * Creates, updates and deletes shop products for sellers and admins through the EF Core context.
 * SaveAsync validates prices and then loads the product to edit, limited to the seller's own
 * unless the caller is an admin, or starts a new one. It overlays catalog fields when the product
 * is linked to a catalog item, checks field lengths, copies the input onto the tracked entity,
 * syncs gallery, specs and variants, and writes everything with one SaveChangesAsync. After an
 * admin save on a linked product, the minimum order quantity is pushed by bulk update to the
 * catalog row and every linked product. After a successful save or delete, the optional catalog
 * cache is invalidated.
 */
using Ganss.Xss;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

public class ProductAdminService
{
    private readonly ShopDbContext db;
    /// <summary>
    /// When this is null, saves and deletes skip cache invalidation.
    /// </summary>
    private readonly CatalogCache? catalogCache;

    public ProductAdminService(ShopDbContext db, CatalogCache? catalogCache = null)
    {
        this.db = db;
        this.catalogCache = catalogCache;
    }

    /// <summary>
    /// One static instance is shared by all calls, and it is applied only to Description.
    /// </summary>
    private static readonly HtmlSanitizer Sanitizer = new();

    /// <summary>حد طول هر فیلد.</summary>
    internal static string? TooLong(string? value, int max, string label)
        => value != null && value.Trim().Length > max
            ? $"{label} از {max} نویسه بلندتر است ({value.Trim().Length} نویسه)."
            : null;

    /// <summary>ثبت یا ویرایش یک محصول. sellerId فقط برای فروشنده مقدار دارد و مالکیت ویرایش را تضمین می‌کند.</summary>
    public async Task<(Product? Product, string? Error)> SaveAsync(ProductInput input, int? sellerId, bool isAdmin = false,
        CancellationToken ct = default)
    {
        // Every validation error is returned as (null, message) instead of thrown, and these price
        // checks run before any database read.
        if (input.Price < 0)
        {
            return (null, "قیمت نمی‌تواند منفی باشد.");
        }

        // The accepted range is 0 to 99 inclusive, so 100 is rejected.
        if (input.DiscountPercent is < 0 or > 99)
        {
            return (null, "درصد تخفیف باید بین ۰ تا ۹۹ باشد.");
        }

        if (input.UnitPriceConsumer < 0 || input.UnitPriceSeller < 0)
        {
            return (null, "قیمت هر عدد نمی‌تواند منفی باشد.");
        }

        Product product;
        // An Id above zero means edit, and anything else creates a new product.
        if (input.Id > 0)
        {
            var query = db.Products
                .Include(p => p.Images)
                .Include(p => p.Specs)
                .Include(p => p.Variants)
                .Where(p => p.Id == input.Id);
            // For a seller, a product owned by someone else gives the same "not found" error as a
            // missing one.
            if (!isAdmin) // فروشنده فقط به محصول خودش دسترسی دارد
            {
                query = query.Where(p => p.SellerId == sellerId);
            }

            // Images, Specs and Variants must be loaded because ApplyGallery, ApplySpecs and
            // ApplyVariants diff against these collections. Without them, stored rows would look
            // absent.
            var existing = await query.FirstOrDefaultAsync(ct);
            if (existing == null)
            {
                return (null, "محصول یافت نشد.");
            }

            product = existing;
        }
        else
        {
            // The new entity keeps Id 0 until SaveChangesAsync, and later checks use that to tell
            // creation from editing.
            product = new Product { SellerId = sellerId };
        }

        // کالای کاتالوگ: محصول جدید از روی کاتالوگ ساخته می‌شود و زمینه‌های تعیین‌شده
        // آنجا (عنوان/دسته‌بندی/گالری/مشخصه‌ها) جای ورودی کاربر را می‌گیرند؛ موجودی، قیمت و تنوع‌ها
        // همچنان به عهدهٔ خود فروشنده‌اند. محصول موجود پیوند کاتالوگ خودش را حفظ می‌کند.
        var catalogId = product.Id > 0 ? product.CatalogProductId : input.CatalogProductId;
        // An existing product keeps its stored catalog link and ignores input.CatalogProductId, so
        // a link cannot be added or switched on edit.
        CatalogProduct? catalog = null;
        if (catalogId is > 0)
        {
            // The catalog row is only read here. The later minimum-order update goes through
            // ExecuteUpdateAsync, so it does not need tracking.
            catalog = await db.CatalogProducts
                .AsNoTracking()
                .Include(c => c.Images)
                .Include(c => c.Specs)
                .Include(c => c.Options)
                .FirstOrDefaultAsync(c => c.Id == catalogId, ct);
            if (catalog == null)
            {
                return (null, "کالای انتخاب‌شده در کاتالوگ پیدا نشد.");
            }

            // The active and duplicate checks apply only to creation. An existing listing can
            // still be saved after its catalog item is deactivated.
            if (product.Id == 0)
            {
                if (!catalog.IsActive)
                {
                    return (null, "این کالا در کاتالوگ غیرفعال است و فعلاً قابل ثبت نیست.");
                }

                // Each seller may have one listing per catalog item. A null or zero sellerId, for
                // example an admin creating without a seller, skips this check.
                if (sellerId is > 0
                    && await db.Products.AnyAsync(p => p.CatalogProductId == catalogId && p.SellerId == sellerId, ct))
                {
                    return (null, "شما قبلاً برای این کالا آگهی ثبت کرده‌اید؛ همان را ویرایش کنید.");
                }
            }

            // This mutates the caller's input object. It runs before the title and length checks,
            // so those checks validate the catalog values.
            ApplyCatalog(input, catalog);
            if (FirstVariantOutsideCatalog(input, catalog) is { } outside)
            {
                return (null, outside);
            }
        }

        // For a catalog-linked product, the title comes from the catalog, so this fails only when
        // the catalog title is blank.
        if (string.IsNullOrWhiteSpace(input.Title))
        {
            return (null, "عنوان محصول را وارد کنید.");
        }

        // Every length limit is checked before Add, so a rejected input never leaves a new entity
        // tracked in the context.
        if (TooLong(input) is { } tooLong)
        {
            return (null, tooLong); // پیش از هر نوشتن به ردیف
        }

        if (product.Id == 0)
        {
            // Once the entity is tracked, every assignment below is persisted by the single
            // SaveChangesAsync.
            db.Products.Add(product);
        }

        // The link is set to null when no catalog applies.
        product.CatalogProductId = catalog?.Id;
        product.Title = input.Title.Trim();
        // The slug falls back to the title. Passing product.Id excludes this product from the
        // uniqueness check, so re-saving keeps its own slug, while a new product passes 0.
        product.Slug = await EnsureUniqueSlugAsync(string.IsNullOrWhiteSpace(input.Slug) ? input.Title : input.Slug,
            product.Id, ct);
        product.CategoryId = input.CategoryId;
        product.Sku = input.Sku?.Trim();
        product.Brand = input.Brand?.Trim();
        product.ShortDescription = input.ShortDescription?.Trim();
        // Blank descriptions are stored as null, and any other text, including catalog text, is
        // sanitized as HTML.
        product.Description = string.IsNullOrWhiteSpace(input.Description)
            ? null
            : Sanitizer.Sanitize(input.Description);
        product.MainImageUrl = input.MainImageUrl?.Trim();
        product.Price = input.Price;
        product.DiscountPercent = input.DiscountPercent;
        product.DiscountStartUtc = input.DiscountStartUtc;
        product.DiscountEndUtc = input.DiscountEndUtc;
        product.UnitPriceConsumer = UnitPrices.Normalize(input.UnitPriceConsumer);
        product.UnitPriceSeller = UnitPrices.Normalize(input.UnitPriceSeller);
        product.UnitPriceDisplay = UnitPrices.Normalize(input.UnitPriceDisplay);
        // Negative stock and shipping cost become 0, and delivery days are clamped to 0..60; for
        // example, 90 becomes 60.
        product.Stock = Math.Max(0, input.Stock);
        product.ShippingCost = Math.Max(0, input.ShippingCost);
        product.DeliveryDays = Math.Clamp(input.DeliveryDays, 0, 60);
        product.IsActive = input.IsActive;
        product.UpdatedUtc = DateTime.UtcNow;
        // Non-admin saves never change IsFeatured. A seller's product without a catalog link keeps
        // its current MinOrderQuantity.
        if (isAdmin)
        {
            product.IsFeatured = input.IsFeatured; // برگزیده: فقط مدیر می‌تواند تغییر دهد
            // حداقل تعداد سفارش: مقدار مدیر اعمال می‌شود؛ در نبود آن، محصول جدید
            // کمینه را از کاتالوگ می‌گیرد.
            if (input.MinOrderQuantity is { } minOrder)
            {
                product.MinOrderQuantity = Product.NormalizeMinOrderQuantity(minOrder);
            }
            else if (product.Id == 0)
            {
                // An admin creating a product without a value gets 1, or the catalog's normalized
                // minimum when the product is linked.
                product.MinOrderQuantity = catalog == null
                    ? 1
                    : Product.NormalizeMinOrderQuantity(catalog.MinOrderQuantity);
            }
        }
        else if (catalog != null)
        {
            // A seller's catalog-linked product takes the catalog minimum on every save.
            product.MinOrderQuantity = Product.NormalizeMinOrderQuantity(catalog.MinOrderQuantity);
        }

        // Children are synced on the tracked collections, so they are written in the same
        // SaveChangesAsync as the scalar fields.
        ApplyGallery(product, input.Gallery);
        ApplySpecs(product, input.Specs);
        ApplyVariants(product, input.Variants);

        await db.SaveChangesAsync(ct);
        // This runs after the save as separate bulk statements that bypass the change tracker. The
        // tracked product already holds the same value.
        if (isAdmin && catalog != null)
        {
            await SyncCatalogMinOrderAsync(catalog.Id, product.MinOrderQuantity, ct);
        }
        if (catalogCache != null)
        {
            // Invalidation happens only after the data is persisted.
            await catalogCache.InvalidateAsync(ct);
        }

        return (product, null);
    }

    /// <summary>هم‌سان‌سازی حد سبد آگهی‌های پیوسته با تغییر کتابخانه.</summary>
    private async Task SyncCatalogMinOrderAsync(int catalogId, int minOrder, CancellationToken ct)
    {
        // Normalizing here keeps both bulk updates on the same value whatever the caller passes.
        minOrder = Product.NormalizeMinOrderQuantity(minOrder);
        await db.CatalogProducts.Where(c => c.Id == catalogId).ExecuteUpdateAsync(s => s
            .SetProperty(c => c.MinOrderQuantity, minOrder)
            .SetProperty(c => c.UpdatedUtc, DateTime.UtcNow), ct);
        // This updates every product linked to the catalog item, including other sellers'
        // listings.
        await db.Products.Where(p => p.CatalogProductId == catalogId).ExecuteUpdateAsync(s => s
            .SetProperty(p => p.MinOrderQuantity, minOrder), ct);
    }

    /// <summary>زمینه‌های تعیین‌شده در کاتالوگ جای ورودی کاربر را می‌گیرند.</summary>
    private static void ApplyCatalog(ProductInput input, CatalogProduct catalog)
    {
        // Only these descriptive fields are overwritten. Price, stock, SKU, slug and variants stay
        // with the seller.
        input.Title = catalog.Title;
        input.CategoryId = catalog.CategoryId;
        input.Brand = catalog.Brand;
        input.ShortDescription = catalog.ShortDescription;
        input.Description = catalog.Description;
        input.MainImageUrl = catalog.MainImageUrl;
        // Gallery and specs are copied in catalog SortOrder, and that order later becomes the
        // product's own order.
        input.Gallery = catalog.Images.OrderBy(i => i.SortOrder).Select(i => i.Url).ToList();
        input.Specs = catalog.Specs.OrderBy(s => s.SortOrder)
            .Select(s => new ProductSpecInput(s.Name, s.Value)).ToList();
    }

    /// <summary>تنوع‌های هر فروشنده فقط به محدودهٔ گزینه‌های کالای کاتالوگ محدودند؛ خارج از آن رد می‌شود.</summary>
    private static string? FirstVariantOutsideCatalog(ProductInput input, CatalogProduct catalog)
    {
        // A catalog item with no options accepts any variants.
        if (catalog.Options.Count == 0)
        {
            return null;
        }

        for (var i = 0; i < input.Variants.Count; i++)
        {
            var variant = input.Variants[i];
            // Matching trims and ignores case, so " color " / "RED" matches the option Color /
            // Red.
            var matched = catalog.Options.FirstOrDefault(o =>
                o.Name.Trim().Equals(variant.AttributeName.Trim(), StringComparison.OrdinalIgnoreCase)
                && o.Value.Trim().Equals(variant.AttributeValue.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matched == null)
            {
                return $"تنوع «{variant.AttributeName}: {variant.AttributeValue}» "
                    + "جزو گزینه‌های تعریف‌شدهٔ این کالا نیست.";
            }

            // نگارش حروفی کتابخانه استاندارد می‌شود تا تفاوت املایی فروشنده‌ها گزینه جعل نکند.
            input.Variants[i] = variant with { AttributeName = matched.Name, AttributeValue = matched.Value };
        }

        return null;
    }

    /// <summary>نخستین خطای طول در فیلدهای ورودی.</summary>
    private static string? TooLong(ProductInput input) =>
        TooLong(input.Title, 250, "عنوان محصول")
        ?? TooLong(input.Slug, 280, "نامک")
        ?? TooLong(input.Sku, 80, "کد کالا")
        ?? TooLong(input.Brand, 120, "برند")
        ?? TooLong(input.ShortDescription, 600, "توضیح کوتاه")
        ?? TooLong(input.MainImageUrl, 400, "آدرس تصویر اصلی")
        ?? input.Gallery.Select(u => TooLong(u, 400, "آدرس تصویر گالری")).FirstOrDefault(e => e != null)
        ?? input.Specs.Select(s => TooLong(s.Name, 150, "نام مشخصهٔ فنی")
            ?? TooLong(s.Value, 600, "مقدار مشخصهٔ فنی")).FirstOrDefault(e => e != null)
        ?? input.Variants.Select(v => TooLong(v.AttributeName, 100, "نام ویژگی تنوع")
            ?? TooLong(v.AttributeValue, 150, "مقدار ویژگی تنوع")
            ?? TooLong(v.Sku, 80, "کد کالای تنوع")).FirstOrDefault(e => e != null);

    /// <summary>
    /// Blank URLs are dropped, the rest trimmed, and duplicates removed keeping the first
    /// occurrence. For example, ["a", " b ", "a", ""] becomes ["a", "b"] with SortOrder 0 and 1.
    /// </summary>
    private static void ApplyGallery(Product product, List<string> gallery)
    {
        var urls = gallery.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct().ToList();
        // The ToList snapshot lets the loop remove items without changing the collection it
        // enumerates.
        foreach (var removed in product.Images.Where(i => !urls.Contains(i.Url)).ToList())
        {
            product.Images.Remove(removed);
        }

        for (var i = 0; i < urls.Count; i++)
        {
            // An image whose URL is still listed keeps its row, and only its SortOrder is updated.
            var image = product.Images.FirstOrDefault(x => x.Url == urls[i]);
            if (image == null)
            {
                product.Images.Add(new ProductImage { Url = urls[i], SortOrder = i });
            }
            else
            {
                image.SortOrder = i;
            }
        }
    }

    private static void ApplySpecs(Product product, List<ProductSpecInput> specs)
    {
        // Specs are fully replaced on each save. The counter counts only kept rows, so SortOrder
        // stays contiguous from 0.
        product.Specs.Clear();
        var order = 0;
        foreach (var spec in specs.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Value)))
        {
            product.Specs.Add(new ProductSpec { Name = spec.Name.Trim(), Value = spec.Value.Trim(), SortOrder = order++ });
        }
    }

    private static void ApplyVariants(Product product, List<ProductVariantInput> variants)
    {
        // Rows with a blank name or value are dropped first, so they neither keep an Id nor create
        // a variant.
        var rows = variants.Where(v => !string.IsNullOrWhiteSpace(v.AttributeName)
                                       && !string.IsNullOrWhiteSpace(v.AttributeValue)).ToList();
        // These are the stored variants the input explicitly keeps by Id.
        var keptIds = rows.Where(v => v.Id > 0).Select(v => v.Id).ToHashSet();

        // تنوع حذف‌شده پاک نمی‌شود؛ غیرفعال و ناموجود می‌شود.
        foreach (var removed in product.Variants.Where(v => v.Id > 0 && !keptIds.Contains(v.Id)).ToList())
        {
            removed.IsActive = false;
            removed.Stock = 0;
        }

        var order = 0;
        var claimed = new HashSet<int>();
        foreach (var input in rows)
        {
            // A submitted Id that is not among this product's variants falls through to name
            // matching and then to a new variant.
            var entity = input.Id > 0
                ? product.Variants.FirstOrDefault(v => v.Id == input.Id)
                : null;
            // بازنویسی ردیف موجود به‌جای قطع و وصل مفهومی تنوع
            // A stored variant whose own Id is submitted is left to that row.
            entity ??= product.Variants.FirstOrDefault(v => v.Id > 0 && !keptIds.Contains(v.Id) && !claimed.Contains(v.Id)
                && v.AttributeName.Equals(input.AttributeName.Trim(), StringComparison.OrdinalIgnoreCase)
                && v.AttributeValue.Equals(input.AttributeValue.Trim(), StringComparison.OrdinalIgnoreCase));
            // A new variant is added only when neither the Id nor an unclaimed name match finds a
            // stored one.
            if (entity == null)
            {
                entity = new ProductVariant();
                product.Variants.Add(entity);
            }
            else if (entity.Id > 0)
            {
                // Claiming stops two input rows from reusing the same stored variant. For example,
                // stored variant 7 "Size: M" is not submitted by Id. A row "size: m" reuses 7 and
                // takes its IsActive and stock from the input, and a second such row creates a new
                // variant.
                claimed.Add(entity.Id);
            }

            entity.AttributeName = input.AttributeName.Trim();
            entity.AttributeValue = input.AttributeValue.Trim();
            entity.Sku = input.Sku?.Trim();
            entity.PriceDelta = input.PriceDelta;
            entity.Stock = Math.Max(0, input.Stock);
            entity.IsActive = input.IsActive;
            // SortOrder follows the submitted order of the kept rows.
            entity.SortOrder = order++;
        }
    }

    /// <summary>حذف محصول. چون OrderItem.Product را Restrict کرده، اگر در سفارشی بوده غیرفعال کن.</summary>
    public async Task<bool> DeleteAsync(int productId, int? sellerId, bool isAdmin = false, CancellationToken ct = default)
    {
        // The ownership filter is built once and used by both the update and the delete.
        var query = db.Products.Where(p => p.Id == productId);
        if (!isAdmin)
        {
            query = query.Where(p => p.SellerId == sellerId);
        }

        // Order usage is checked by product Id alone. A product that is missing or owned by
        // another seller still changes 0 rows and returns false.
        var inUse = await db.OrderItems.AnyAsync(i => i.ProductId == productId, ct);
        int changed;
        if (inUse)
        {
            // محصول سفارش‌داده‌شده حذف نمی‌شود تا سوابق سفارش بماند؛ فقط غیرفعال می‌شود.
            changed = await query.ExecuteUpdateAsync(s => s.SetProperty(p => p.IsActive, false), ct);
        }
        else
        {
            // The delete runs directly in the database, bypassing the change tracker.
            changed = await query.ExecuteDeleteAsync(ct);
        }

        // Success means at least one row was updated or deleted, and only then is the cache
        // invalidated.
        var success = changed > 0;
        if (success && catalogCache != null)
        {
            await catalogCache.InvalidateAsync(ct);
        }

        return success;
    }

    public async Task<string> EnsureUniqueSlugAsync(string? source, int currentId, CancellationToken ct = default)
    {
        // Suffixes start at 2. If "phone" is taken, the next try is "phone-2", then "phone-3",
        // with one query per try.
        var baseSlug = Slugify(source);
        var slug = baseSlug;
        var suffix = 2;
        while (await db.Products.AnyAsync(p => p.Slug == slug && p.Id != currentId, ct))
        {
            slug = $"{baseSlug}-{suffix}";
            suffix++;
        }

        return slug;
    }

    public static string Slugify(string? value)
    {
        // Lowercasing and the regex collapse each run of non-letter, non-digit characters into one
        // hyphen while keeping any Unicode letters. For example, "  Red Shoe!! 42 " becomes
        // "red-shoe-42".
        var slug = (value ?? "").Trim().ToLowerInvariant();
        slug = System.Text.RegularExpressions.Regex.Replace(slug, @"[^\p{L}\p{Nd}]+", "-");
        slug = slug.Trim('-');
        if (slug.Length > 120)
        {
            // Cutting at 120 can leave a trailing hyphen, so it is trimmed again.
            slug = slug[..120].Trim('-');
        }

        // Input with no letters or digits, or null, gets the first 10 hex characters of a new
        // GUID, which differ on each call.
        return string.IsNullOrEmpty(slug) ? Guid.NewGuid().ToString("N")[..10] : slug;
    }
}
