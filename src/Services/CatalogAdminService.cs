/*
 * Manages shared catalog products that seller listings can link to, and pushes catalog edits down
 * to those linked listings. SaveAsync validates the input, then loads a tracked product or creates
 * a new one. It rewrites the product's fields and child rows, saves, and calls SyncListingsAsync
 * so each linked listing receives the copied fields, gallery and specs; it then invalidates the
 * optional CatalogCache. Deletion is refused while listings are linked, and delete and activation
 * run as set-based statements that bypass the change tracker. Promotion builds catalog input from
 * an existing seller product, saves it through SaveAsync and then links that product. The instance
 * methods share one ShopDbContext, so entities tracked by one call are still tracked in later
 * calls on the same instance.
 */
using System.Linq.Expressions;
using Ganss.Xss;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

public class CatalogAdminService
{
    /// <summary>
    /// A static sanitizer shared by all instances. It is applied only to Description, which is
    /// treated as HTML, while the other text fields are just trimmed.
    /// </summary>
    private static readonly HtmlSanitizer Sanitizer = new();
    private readonly ShopDbContext _db;
    /// <summary>
    /// Optional; when it is null, each cache invalidation step after a write is skipped.
    /// </summary>
    private readonly CatalogCache? _catalogCache;

    public CatalogAdminService(ShopDbContext db, CatalogCache? catalogCache = null)
    {
        _db = db;
        _catalogCache = catalogCache;
    }

    /// <summary>
    /// A tracked load with images, specs and options, so the Apply helpers in SaveAsync can diff
    /// and change those child collections in place. Returns null when no product has this id.
    /// </summary>
    public Task<CatalogProduct?> FindAsync(int id, CancellationToken ct = default) =>
        _db.CatalogProducts.Include(c => c.Images).Include(c => c.Specs).Include(c => c.Options)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// A no-tracking read for display. Children are ordered by SortOrder inside the includes and
    /// Category is loaded; changes made to the result are not saved.
    /// </summary>
    public Task<CatalogProduct?> FindReadOnlyAsync(int id, CancellationToken ct = default) =>
        _db.CatalogProducts.AsNoTracking()
            .Include(c => c.Images.OrderBy(i => i.SortOrder))
            .Include(c => c.Specs.OrderBy(s => s.SortOrder))
            .Include(c => c.Options.OrderBy(o => o.SortOrder))
            .Include(c => c.Category)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Returns one page plus the count of all filtered rows. Page is 1-based, and zero or negative
    /// pages act as page 1 through Math.Max. For example, page 3 with pageSize 20 skips 40 rows.
    /// Results are ordered newest id first.
    /// </summary>
    public async Task<(List<CatalogProduct> Items, int Total)> SearchAsync(
        string? query, int? categoryId, bool onlyActive, int page, int pageSize, CancellationToken ct = default)
    {
        var q = _db.CatalogProducts.AsNoTracking()
            .Include(c => c.Category)
            .Include(c => c.Options)
            .AsQueryable();
        if (onlyActive) q = q.Where(c => c.IsActive);
        // The pattern is false for null, zero and negative ids, so any of those means all
        // categories.
        if (categoryId is > 0) q = q.Where(c => c.CategoryId == categoryId);
        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim();
            // The trimmed term is matched against title, brand or SKU; the null checks keep the
            // nullable columns out of Contains.
            q = q.Where(c => c.Title.Contains(term) || (c.Brand != null && c.Brand.Contains(term)) ||
                             (c.Sku != null && c.Sku.Contains(term)));
        }
        // The count is taken before Skip and Take, so Total covers every match and not just this
        // page.
        var total = await q.CountAsync(ct);
        var items = await q.OrderByDescending(c => c.Id).Skip(Math.Max(0, page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return (items, total);
    }

    /// <summary>
    /// Number of seller Product listings linked to each catalog product, in one query.
    /// </summary>
    public async Task<Dictionary<int, int>> CountListingsAsync(IEnumerable<int> catalogIds, CancellationToken ct = default)
    {
        // Materialised once, so it can be tested for empty and reused as the Contains list; empty
        // input returns at once without a query.
        var ids = catalogIds.ToList();
        if (ids.Count == 0) return new Dictionary<int, int>();

        // Catalog ids with no linked listings are left out of the dictionary instead of being
        // mapped to zero.
        return await _db.Products.AsNoTracking()
            .Where(p => p.CatalogProductId != null && ids.Contains(p.CatalogProductId.Value))
            .GroupBy(p => p.CatalogProductId!.Value)
            .Select(g => new { CatalogId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CatalogId, x => x.Count, ct);
    }

    /// <summary>
    /// Returns either the saved product or a user-facing error message, never both. Validation runs
    /// before any lookup, so rejected input never reaches the database. An Id above zero edits an
    /// existing product; otherwise a new one is added.
    /// </summary>
    public async Task<(CatalogProduct? Item, string? Error)> SaveAsync(CatalogProductInput input, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(input.Title))
            return (null, "عنوان کالای مرجع را وارد کنید.");
        // The pattern lets null prices through and rejects only negative values.
        if (input.SuggestedPrice is < 0)
            return (null, "قیمت پیشنهادی نمی‌تواند منفی باشد.");
        if (input.UnitPriceConsumer is < 0 || input.UnitPriceSeller is < 0)
            return (null, "قیمت هر عدد نمی‌تواند منفی باشد.");

        var tooLong = TooLong(input);
        if (tooLong != null)
            return (null, tooLong);

        CatalogProduct catalog;
        if (input.Id > 0)
        {
            var found = await FindAsync(input.Id, ct);
            if (found == null) return (null, "کالای مرجع یافت نشد.");
            catalog = found;
        }
        else
        {
            catalog = new CatalogProduct();
            // Added before its fields are set; the tracker picks up the later assignments at
            // SaveChangesAsync.
            _db.CatalogProducts.Add(catalog);
        }

        catalog.Title = input.Title.Trim();
        catalog.CategoryId = input.CategoryId;
        catalog.Brand = Clean(input.Brand);
        catalog.Sku = Clean(input.Sku);
        catalog.ShortDescription = Clean(input.ShortDescription);
        catalog.Description = string.IsNullOrWhiteSpace(input.Description) ? null : Sanitizer.Sanitize(input.Description);
        catalog.SuggestedPrice = input.SuggestedPrice;
        catalog.UnitPriceConsumer = UnitPrices.Normalize(input.UnitPriceConsumer);
        catalog.UnitPriceSeller = UnitPrices.Normalize(input.UnitPriceSeller);
        catalog.UnitPriceDisplay = UnitPrices.Normalize(input.UnitPriceDisplay);
        catalog.MinOrderQuantity = Product.NormalizeMinOrderQuantity(input.MinOrderQuantity);
        catalog.IsActive = input.IsActive;
        catalog.UpdatedUtc = DateTime.UtcNow;

        // Gallery + main image.
        var gallery = Normalize(input.Gallery);
        // An explicit main image wins. Otherwise the first normalized gallery URL is used, or null
        // when the gallery is empty. The main image is not added to the gallery here.
        catalog.MainImageUrl = string.IsNullOrWhiteSpace(input.MainImageUrl)
            ? gallery.FirstOrDefault()
            : input.MainImageUrl.Trim();
        ApplyImages(catalog, gallery);

        // Specs and options (child tables - no junction complexity).
        ApplySpecs(catalog, input.Specs);
        ApplyOptions(catalog, input.Options);

        // Saving first gives a new catalog product its generated Id, which SyncListingsAsync then
        // uses to find linked listings.
        await _db.SaveChangesAsync(ct);

        // Cascade the new values down to listings that tied to this product.
        await SyncListingsAsync(catalog, ct);

        // Runs after both the catalog save and the listing sync.
        if (_catalogCache != null)
            await _catalogCache.InvalidateAsync(ct);

        return (catalog, null);
    }

    /// <summary>
    /// Seller listings track the catalog product: copies its shared fields and specs, and replaces
    /// a listing's images with the catalog's gallery. The seller's price, stock and variants are
    /// never touched.
    /// </summary>
    public async Task<int> SyncListingsAsync(CatalogProduct catalog, CancellationToken ct = default)
    {
        // Listings are tracked and loaded with images and specs because both collections are
        // cleared and rebuilt below. Returns the number of listings updated, or 0 without saving
        // when none are linked.
        var listings = await _db.Products
            .Include(p => p.Images)
            .Include(p => p.Specs)
            .Where(p => p.CatalogProductId == catalog.Id)
            .ToListAsync(ct);
        if (listings.Count == 0) return 0;

        // Reads the catalog's in-memory collections, so the caller must pass a product with Images
        // and Specs loaded, as the tracked entity from SaveAsync has.
        var galleryUrls = catalog.Images.OrderBy(i => i.SortOrder).Select(i => i.Url).ToList();
        var specs = catalog.Specs.OrderBy(s => s.SortOrder).ToList();

        foreach (var listing in listings)
        {
            CopyCatalogFields(listing, catalog);

            // The catalog is the sole source of pictures for satellite products.
            listing.Images.Clear();
            // SortOrder is renumbered densely in catalog order; catalog sort orders 2, 5, 9 become
            // 0, 1, 2 on each listing.
            for (var i = 0; i < galleryUrls.Count; i++)
                listing.Images.Add(new ProductImage { Url = galleryUrls[i], SortOrder = i });

            // Specs are also replaced wholesale, so specs added only on a listing do not survive a
            // sync.
            listing.Specs.Clear();
            for (var i = 0; i < specs.Count; i++)
                listing.Specs.Add(new ProductSpec { Name = specs[i].Name, Value = specs[i].Value, SortOrder = i });

            listing.UpdatedUtc = DateTime.UtcNow;
        }

        // One save covers every listing in the loop.
        await _db.SaveChangesAsync(ct);
        return listings.Count;
    }

    /// <summary>
    /// Static so the promotion path can reuse it on an unsaved link. It sets the link and the
    /// descriptive fields; the listing's Sku and prices are left as they are.
    /// </summary>
    public static void CopyCatalogFields(Product listing, CatalogProduct catalog)
    {
        listing.CatalogProductId = catalog.Id;
        listing.Title = catalog.Title;
        listing.CategoryId = catalog.CategoryId;
        listing.Brand = catalog.Brand;
        listing.ShortDescription = catalog.ShortDescription;
        listing.Description = catalog.Description;
        listing.MainImageUrl = catalog.MainImageUrl;
        listing.MinOrderQuantity = Product.NormalizeMinOrderQuantity(catalog.MinOrderQuantity);
        // Prices are set by sellers; never copy catalog suggested price.
    }

    /// <summary>
    /// Seeds a listing's prices from the catalog; a missing SuggestedPrice becomes 0.
    /// </summary>
    public static void ApplyPriceDefaults(Product listing, CatalogProduct catalog)
    {
        listing.Price = catalog.SuggestedPrice ?? 0;
        listing.UnitPriceConsumer = catalog.UnitPriceConsumer;
        listing.UnitPriceSeller = catalog.UnitPriceSeller;
        listing.UnitPriceDisplay = catalog.UnitPriceDisplay;
    }

    /// <summary>
    /// Any linked listing blocks deletion, and the message reports how many listings are linked.
    /// </summary>
    public async Task<(bool Ok, string? Error)> DeleteAsync(int id, CancellationToken ct = default)
    {
        var linked = await _db.Products.CountAsync(p => p.CatalogProductId == id, ct);
        if (linked > 0)
            return (false, $"{linked} آگهی فروشنده به این کالا وصل است؛ به‌جای حذف آن را غیرفعال کنید.");

        // Runs a direct delete without loading the entity; a result of 0 means the id was not
        // found.
        var deleted = await _db.CatalogProducts.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
        if (deleted > 0 && _catalogCache != null)
            await _catalogCache.InvalidateAsync(ct);

        return deleted > 0 ? (true, null) : (false, "کالای مرجع یافت نشد.");
    }

    public async Task<(bool Ok, string? Error)> SetActiveAsync(int id, bool isActive, CancellationToken ct = default)
    {
        // A set-based update, so instances of this product already tracked by this context keep
        // their old values. Listings are not synced, and IsActive is not among the fields
        // CopyCatalogFields copies.
        var updated = await _db.CatalogProducts.Where(c => c.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.IsActive, isActive).SetProperty(c => c.UpdatedUtc, DateTime.UtcNow), ct);
        if (updated > 0 && _catalogCache != null)
            await _catalogCache.InvalidateAsync(ct);
        return updated > 0 ? (true, null) : (false, "کالای مرجع یافت نشد.");
    }

    /// <summary>
    /// Number of seller listings not yet tied to a catalog product.
    /// </summary>
    public Task<int> CountUnlinkedAsync(CancellationToken ct = default) =>
        _db.Products.CountAsync(p => p.CatalogProductId == null, ct);

    /// <summary>
    /// Creates a catalog product using a seller product's own data and ties
    /// that product to it via CatalogProductId. Future edits to the catalog
    /// product flow back into this product through SyncListingsAsync.
    /// </summary>
    public async Task<(CatalogProduct? Catalog, string? Error)> PromoteToCatalogAsync(int productId, CancellationToken ct = default)
    {
        // Children are loaded in SortOrder so BuildInput keeps their order.
        var product = await _db.Products
            .Include(p => p.Images.OrderBy(i => i.SortOrder))
            .Include(p => p.Specs.OrderBy(s => s.SortOrder))
            .Include(p => p.Variants.OrderBy(v => v.SortOrder))
            .FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (product == null) return (null, "محصول پیدا نشد.");
        // A null, zero or negative CatalogProductId counts as unlinked.
        if (product.CatalogProductId is > 0) return (null, "این محصول از قبل به یک کالای مرجع وصل است.");

        var input = BuildInput(product);
        // SaveAsync re-runs validation, so a product whose fields exceed the catalog limits fails
        // with that message and stays unlinked. Its sync finds no listings, because nothing points
        // to the new Id yet.
        var (catalog, error) = await SaveAsync(input, ct);
        if (catalog == null) return (null, error);

        // Tie the product to its new catalog product. The sync inside SaveAsync ran before this
        // link existed, so re-apply explicitly: the catalog and the source product are identical
        // at this point, so nothing changes except the link itself.
        CopyCatalogFields(product, catalog);
        product.UpdatedUtc = DateTime.UtcNow;
        // This second save stores the link set by CopyCatalogFields above.
        await _db.SaveChangesAsync(ct);
        if (_catalogCache != null)
            await _catalogCache.InvalidateAsync(ct);
        return (catalog, null);
    }

    /// <summary>Bulk-promotes every unlinked product into the catalog.</summary>
    public async Task<(int Promoted, int Failed)> PromoteAllToCatalogAsync(CancellationToken ct = default)
    {
        // Materialise ids first so each promotion runs on a cleared change tracker.
        var ids = await _db.Products.AsNoTracking()
            .Where(p => p.CatalogProductId == null)
            .OrderBy(p => p.Id)
            .Select(p => p.Id)
            .ToListAsync(ct);

        var promoted = 0;
        var failed = 0;
        foreach (var id in ids)
        {
            // Clears entities tracked during the previous promotion, so each iteration loads fresh
            // data and its save covers only its own changes instead of a growing set.
            _db.ChangeTracker.Clear();
            // The error message is discarded and only the counts are reported. Exceptions are not
            // caught, so one throw ends the whole loop.
            var (catalog, _) = await PromoteToCatalogAsync(id, ct);
            if (catalog == null) failed++; else promoted++;
        }
        return (promoted, failed);
    }

    /// <summary>
    /// The main image is put first when it is not already in the gallery. With images b, c and main
    /// a the gallery becomes a, b, c; with main b it stays b, c. A price of 0 or less gives a null
    /// suggested price, IsActive is forced true, and variants become options by attribute name and
    /// value.
    /// </summary>
    private static CatalogProductInput BuildInput(Product product)
    {
        var gallery = product.Images.OrderBy(i => i.SortOrder).Select(i => i.Url).ToList();
        if (!string.IsNullOrWhiteSpace(product.MainImageUrl) && !gallery.Contains(product.MainImageUrl))
            gallery.Insert(0, product.MainImageUrl);

        return new CatalogProductInput
        {
            Title = product.Title,
            CategoryId = product.CategoryId,
            Brand = product.Brand,
            Sku = product.Sku,
            ShortDescription = product.ShortDescription,
            Description = product.Description,
            MainImageUrl = product.MainImageUrl,
            SuggestedPrice = product.Price > 0 ? product.Price : null,
            UnitPriceConsumer = product.UnitPriceConsumer,
            UnitPriceSeller = product.UnitPriceSeller,
            UnitPriceDisplay = product.UnitPriceDisplay,
            MinOrderQuantity = Product.NormalizeMinOrderQuantity(product.MinOrderQuantity),
            IsActive = true,
            Gallery = gallery,
            Specs = product.Specs.OrderBy(s => s.SortOrder).Select(s => new ProductSpecInput(s.Name, s.Value)).ToList(),
            Options = product.Variants.OrderBy(v => v.SortOrder)
                .Select(v => new CatalogOptionInput(v.AttributeName, v.AttributeValue)).ToList()
        };
    }

    /// <summary>
    /// Blank becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Drops blanks, trims, and removes exact case-sensitive duplicates, keeping the first
    /// occurrence in its place.
    /// </summary>
    private static List<string> Normalize(IEnumerable<string> urls) =>
        urls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct().ToList();

    /// <summary>
    /// A null value passes. Length is measured after trimming, and the message includes the label,
    /// the limit and the actual length.
    /// </summary>
    internal static string? TooLong(string? value, int max, string label)
    {
        if (value != null && value.Trim().Length > max)
            return $"{label} از {max} نویسه بلندتر است ({value.Trim().Length} نویسه).";
        return null;
    }

    private static string? TooLong(CatalogProductInput input)
    {
        // The ?? chain returns the first failing field, so this order decides which error is
        // reported when several fail. Description has no length check here.
        var r = TooLong(input.Title, 250, "عنوان کالا")
            ?? TooLong(input.Sku, 80, "کد مرجع")
            ?? TooLong(input.Brand, 120, "برند")
            ?? TooLong(input.ShortDescription, 600, "توضیح کوتاه")
            ?? TooLong(input.MainImageUrl, 400, "آدرس تصویر اصلی");
        if (r != null) return r;
        foreach (var u in input.Gallery)
        {
            r = TooLong(u, 400, "آدرس تصویر گالری");
            if (r != null) return r;
        }
        foreach (var s in input.Specs)
        {
            r = TooLong(s.Name, 150, "نام مشخصهٔ فنی") ?? TooLong(s.Value, 600, "مقدار مشخصهٔ فنی");
            if (r != null) return r;
        }
        foreach (var o in input.Options)
        {
            r = TooLong(o.Name, 100, "نام ویژگی تنوع") ?? TooLong(o.Value, 150, "مقدار ویژگی تنوع");
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>
    /// Diffs by URL and keeps matching rows instead of recreating them. Example: existing a(0),
    /// b(1) with gallery c, a; b is removed, c is added with SortOrder 0, and a gets SortOrder 1.
    /// </summary>
    private static void ApplyImages(CatalogProduct catalog, List<string> gallery)
    {
        // Drop images removed from the gallery, then refresh order.
        foreach (var existing in catalog.Images.Where(i => !gallery.Contains(i.Url)).ToList())
            catalog.Images.Remove(existing);

        for (var i = 0; i < gallery.Count; i++)
        {
            var image = catalog.Images.FirstOrDefault(x => x.Url == gallery[i]);
            if (image == null)
                catalog.Images.Add(new CatalogProductImage { Url = gallery[i], SortOrder = i });
            else
                image.SortOrder = i;
        }
    }

    private static void ApplySpecs(CatalogProduct catalog, List<ProductSpecInput> specs)
    {
        // Specs are replaced wholesale rather than diffed. Pairs with a blank name or value are
        // skipped, and order counts only kept pairs, so there are no gaps.
        catalog.Specs.Clear();
        var order = 0;
        foreach (var s in specs.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Value)))
            catalog.Specs.Add(new CatalogProductSpec { Name = s.Name.Trim(), Value = s.Value.Trim(), SortOrder = order++ });
    }

    private static void ApplyOptions(CatalogProduct catalog, List<CatalogOptionInput> options)
    {
        // Trims, drops incomplete pairs and removes case-insensitive duplicates, keeping the first
        // spelling; Color/Red and color/RED leave only Color/Red.
        var incoming = options
            .Where(o => !string.IsNullOrWhiteSpace(o.Name) && !string.IsNullOrWhiteSpace(o.Value))
            .Select(o => new CatalogOptionInput(o.Name.Trim(), o.Value.Trim()))
            .DistinctBy(o => (Name: o.Name.ToLowerInvariant(), Value: o.Value.ToLowerInvariant()))
            .ToList();

        // Removes existing options that have no case-insensitive name and value match in the
        // incoming list.
        foreach (var existing in catalog.Options.Where(existing =>
                     !incoming.Any(o => o.Name.Equals(existing.Name, StringComparison.OrdinalIgnoreCase) &&
                                        o.Value.Equals(existing.Value, StringComparison.OrdinalIgnoreCase))).ToList())
            catalog.Options.Remove(existing);

        var sortIndex = 0;
        foreach (var option in incoming)
        {
            // A matched option keeps its row and its stored casing, and only its SortOrder
            // changes. The index runs from 0 in incoming order across both branches.
            var existing = catalog.Options.FirstOrDefault(o =>
                o.Name.Equals(option.Name, StringComparison.OrdinalIgnoreCase) &&
                o.Value.Equals(option.Value, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
                catalog.Options.Add(new CatalogProductOption { Name = option.Name, Value = option.Value, SortOrder = sortIndex++ });
            else
                existing.SortOrder = sortIndex++;
        }
    }
}
