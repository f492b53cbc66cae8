/*
 * Builds the storefront's catalog views: the home page rows, category listings and search, seller
 * shops, and product detail pages. Products that share a CatalogProductId are offers of one
 * catalog item. They are grouped by a key, the catalog id or the negated product id, and a buy-box
 * winner is chosen per key: in-stock offers first, then the lowest final price, then the lowest
 * Id. Ranking queries produce ordered keys, LoadBuyBoxByKeyAsync turns the keys into winner cards,
 * and MapHomeRow puts the cards back into key order. Home data, search pages, details, the
 * category tree and the menus are cached through CatalogCache, and user-specific data is added
 * after the cached value is read.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

public class CatalogService
{
    private readonly ShopDbContext _db;
    private readonly CatalogCache _cache;
    private readonly ProductViewCounter _viewCounter;
    private readonly SettingsService _settings;

    /// <summary>
    /// Number of cards in each home row.
    /// </summary>
    private const int HomeRowSize = 12;
    /// <summary>
    /// Each ranking query reads this many times the row size in rows, so enough distinct keys
    /// remain after offers of the same catalog item are merged.
    /// </summary>
    private const int HomeRankWindowFactor = 16;
    /// <summary>
    /// Facet limits: at most 8 attribute groups, each with at most 30 values.
    /// </summary>
    private const int MaxFacetGroups = 8;
    private const int MaxFacetValues = 30;

    /// <summary>کش نگهبان منفی: محصولِ ناموجود با ارجاع یکتا برای شناسایی.</summary>
    private static readonly ProductDetailsViewModel NullDetails =
        new() { Product = null! };

    public CatalogService(ShopDbContext db, CatalogCache cache,
        ProductViewCounter viewCounter, SettingsService settings)
    {
        _db = db;
        _cache = cache;
        _viewCounter = viewCounter;
        _settings = settings;
    }

    /// <summary>
    /// نگاشت محصول به کارت. شمارش عرضه‌ها فقط عرضه‌های فعالِ همان محصول کاتالوگ را می‌شمارد؛
    /// برای محصول بدون کاتالوگ یا در حالت <paramref name="hideOfferCount"/> مقدار ۱ است.
    /// </summary>
    private IQueryable<ProductCard> ToCards(IQueryable<Product> query, bool hideOfferCount = false) => query.Select(p => new ProductCard
    {
        Id = p.Id,
        Title = p.Title,
        Slug = p.Slug,
        ImageUrl = p.MainImageUrl,
        Price = p.Price,
        DiscountPercent = p.DiscountPercent,
        DiscountStartUtc = p.DiscountStartUtc,
        DiscountEndUtc = p.DiscountEndUtc,
        UnitPriceConsumer = p.UnitPriceConsumer,
        UnitPriceSeller = p.UnitPriceSeller,
        UnitPriceDisplay = p.UnitPriceDisplay,
        Stock = p.Stock,
        ViewCount = p.ViewCount,
        SoldCount = p.SoldCount,
        CategoryName = p.Category != null ? p.Category.Name : null,
        SellerName = p.Seller != null ? p.Seller.ShopName : null,
        CreatedUtc = p.CreatedUtc,
        RatingAverage = p.RatingAverage,
        RatingCount = p.RatingCount,
        CatalogProductId = p.CatalogProductId,
        OfferCount = (hideOfferCount || p.CatalogProductId == null) ? 1
            : _db.Products.Count(o => o.IsActive && o.CatalogProductId == p.CatalogProductId
                && (o.SellerId == null
                    || o.Seller!.Status == SellerStatus.Approved))
    });

    /// <summary>
    /// Storefront-visible products on this service's own context, untracked.
    /// </summary>
    private IQueryable<Product> ActiveProducts => VisibleOn(_db);

    /// <summary>محصولات نمایشی روی یک Context مشخص: همان <see cref="CatalogService.ActiveProducts"/>
    /// روی هر Context دلخواه.</summary>
    internal static IQueryable<Product> VisibleOn(ShopDbContext ctx)
        => StorefrontQuery.Visible(ctx.Products.AsNoTracking());

    // ── صفحه اصلی ────────────────────────────────────────────────
    public Task<HomeViewModel> GetHomeAsync(CancellationToken ct = default)
        => _cache.GetOrCreateAsync("catalog-home", () => BuildHomeAsync(ct));

    /// <summary>
    /// The ranking queries run one after another because they all share one DbContext, and a
    /// DbContext does not allow concurrent operations.
    /// </summary>
    private async Task<HomeViewModel> BuildHomeAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var sliders = await LoadSlidersAsync(_db, ct);
        var categories = await LoadHomeCategoriesOnAsync(_db, ct);
        var newestKeys = await RankAsync(_db, HomeRowSort.Newest,         now, ct);
        var soldKeys   = await RankAsync(_db, HomeRowSort.RecentlySold,   now, ct);
        var viewedKeys = await RankAsync(_db, HomeRowSort.MostViewed,     now, ct);
        var featKeys   = await RankAsync(_db, HomeRowSort.Featured,       now, ct);
        var discKeys   = await RankAsync(_db, HomeRowSort.Discounted,     now, ct);
        var amazKeys   = await RankAsync(_db, HomeRowSort.Amazing,        now, ct);
        return await AssembleHomeAsync(sliders, categories,
            newestKeys, soldKeys, viewedKeys, featKeys, discKeys, amazKeys, _db, ct);
    }

    /// <summary>برندهٔ Buy-Box همهٔ کلیدهای ردیف‌ها یک‌جا واکشی و سپس به ردیف‌ها پخش می‌شود.</summary>
    private async Task<HomeViewModel> AssembleHomeAsync(List<Slider> sliders, List<CategoryCard> categories,
        List<int> newestKeys, List<int> soldKeys, List<int> viewedKeys, List<int> featuredKeys,
        List<int> discountedKeys, List<int> amazingKeys, ShopDbContext buyBoxDb, CancellationToken ct)
    {
        // The keys of all six rows are resolved in a single buy-box query, and each row then picks
        // its cards out of the shared dictionary.
        var winners = await LoadBuyBoxByKeyAsync(buyBoxDb,
            newestKeys.Concat(soldKeys).Concat(viewedKeys).Concat(featuredKeys)
                .Concat(discountedKeys).Concat(amazingKeys), ct);

        return new HomeViewModel
        {
            Sliders = sliders,
            Categories = categories,
            Newest = MapHomeRow(newestKeys, winners),
            RecentlySold = MapHomeRow(soldKeys, winners),
            MostViewed = MapHomeRow(viewedKeys, winners),
            Featured = MapHomeRow(featuredKeys, winners),
            Discounted = MapHomeRow(discountedKeys, winners),
            Amazing = MapHomeRow(amazingKeys, winners),
        };
    }

    /// <summary>ترتیب‌های ردیف‌های صفحه اصلی.</summary>
    private enum HomeRowSort
    {
        /// <summary>
        /// Newest is the default case, ordered by CreatedUtc.
        /// </summary>
        Newest,
        RecentlySold,    // LastSoldUtc
        MostViewed,      // ViewCount
        Featured,        // IsFeatured
        Discounted,      // DiscountPercent
        Amazing,         // DiscountPercent تا پایان تاریخ تخفیف
    }

    private static Task<List<Slider>> LoadSlidersAsync(ShopDbContext ctx, CancellationToken ct)
        => ctx.Sliders.AsNoTracking().Where(s => s.IsActive)
        .OrderBy(s => s.SortOrder).ToListAsync(ct);

    /// <summary>
    /// Ranking filters only on IsActive. Keys whose products fail the storefront visibility check
    /// get no winner in the buy-box step and are dropped by MapHomeRow, so a row can hold fewer
    /// than 12 cards.
    /// </summary>
    private static IQueryable<Product> RankableOn(ShopDbContext ctx)
        => ctx.Products.AsNoTracking().Where(p => p.IsActive);

    /// <summary>
    /// Discounted needs a discount whose window includes now, and open ends count as in range.
    /// Amazing also needs an end date that has not passed.
    /// </summary>
    private static IQueryable<Product> HomeSource(IQueryable<Product> active,
        HomeRowSort sort, DateTime now) => sort switch
    {
        HomeRowSort.RecentlySold => active.Where(p => p.LastSoldUtc != null),
        HomeRowSort.MostViewed   => active.Where(p => p.ViewCount > 0),
        HomeRowSort.Featured     => active.Where(p => p.IsFeatured),
        HomeRowSort.Discounted   => active.Where(p =>
            p.DiscountPercent > 0
            && (p.DiscountStartUtc == null || p.DiscountStartUtc <= now)
            && (p.DiscountEndUtc == null || p.DiscountEndUtc >= now)),
        HomeRowSort.Amazing      => active.Where(p =>
            p.DiscountPercent > 0 && p.DiscountEndUtc != null
            && p.DiscountEndUtc >= now
            && (p.DiscountStartUtc == null || p.DiscountStartUtc <= now)),
        _ => active,
    };

    private static Task<List<int>> RankAsync(ShopDbContext ctx, HomeRowSort sort,
        DateTime now, CancellationToken ct)
        => RankCatalogKeysAsync(HomeSource(RankableOn(ctx), sort, now), sort, ct);

    /// <summary>
    /// Takes up to 24 active home categories. Product counts are fetched only for the ids in their
    /// subtrees, and each card gets a count over its own subtree.
    /// </summary>
    private async Task<List<CategoryCard>> LoadHomeCategoriesOnAsync(ShopDbContext ctx, CancellationToken ct)
    {
        // ستون‌های واقعی Category: Name و Slug (نه Title).
        var raw = await ctx.Categories.AsNoTracking()
            .Where(c => c.IsActive && c.ShowOnHome)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new { c.Id, c.Name, c.Slug, c.ImageUrl, c.IconEmoji })
            .Take(24).ToListAsync(ct);
        // With no home categories, the category tree and the count query are skipped.
        if (raw.Count == 0) return [];

        var lookup = await GetCategoryLookupAsync(ct);
        var children = CategoryTree.ChildrenOf(lookup.Values);
        var subtrees = raw.ToDictionary(c => c.Id, c => CategoryTree.SubtreeOf(c.Id, children));
        var ids = subtrees.Values.SelectMany(s => s).Distinct().ToList();
        var byId = await CountProductsByCategoryAsync(ctx, ids, ct);

        return [.. raw.Select(c => new CategoryCard(c.Id, c.Name, c.Slug, c.ImageUrl, c.IconEmoji,
            CategoryTree.CountIn(subtrees[c.Id], byId)))];
    }

    /// <summary>شمارش محصولات نمایشی هر دسته؛ عرضه‌های یک محصول کاتالوگ یک‌بار شمرده می‌شوند.</summary>
    private static async Task<Dictionary<int, int>> CountProductsByCategoryAsync(
        ShopDbContext ctx, IReadOnlyCollection<int>? categoryIds, CancellationToken ct)
    {
        // A null id list counts every category that has products. A list limits the query to those
        // ids. Offers of one catalog item count once per category because distinct keys are
        // counted.
        IQueryable<Product> query = VisibleOn(ctx).Where(p => p.CategoryId != null);
        if (categoryIds != null)
            query = query.Where(p => categoryIds.Contains(p.CategoryId!.Value));

        // فقط کلید و تعداد برمی‌گردد، بدون واکشی محصول.
        var counts = await query.GroupBy(p => p.CategoryId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Select(p => p.CatalogProductId ?? -p.Id).Distinct().Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, ct);
        return counts;
    }

    /// <summary>
    /// Orders the source by the row's sort, then reduces products to keys in that order, keeping
    /// each key's first occurrence. The result holds up to take distinct keys.
    /// </summary>
    private static async Task<List<int>> RankCatalogKeysAsync(IQueryable<Product> source,
        HomeRowSort sort, CancellationToken ct, int take = HomeRowSize)
    {
        IOrderedQueryable<Product> ordered = sort switch
        {
            HomeRowSort.RecentlySold => source.OrderByDescending(p => p.LastSoldUtc),
            HomeRowSort.MostViewed   => source.OrderByDescending(p => p.ViewCount),
            HomeRowSort.Featured     => source.OrderByDescending(p => p.UpdatedUtc ?? p.CreatedUtc),
            HomeRowSort.Discounted   => source.OrderByDescending(p => p.DiscountPercent),
            HomeRowSort.Amazing      => source.OrderBy(p => p.DiscountEndUtc)
                                             .ThenByDescending(p => p.DiscountPercent),
            _                        => source.OrderByDescending(p => p.CreatedUtc),
        };

        // With take 12, up to 192 rows are read. If fewer than 12 distinct keys appear among them,
        // the row comes back short.
        var candidates = await ordered
            .Select(p => p.CatalogProductId ?? -p.Id)
            .Take(Math.Max(take * HomeRankWindowFactor, take))
            .ToListAsync(ct);

        var keys = new List<int>(take);
        var seen = new HashSet<int>();
        foreach (var key in candidates)
        {
            // HashSet.Add returns false for a key already seen, so a later offer of the same
            // catalog item cannot take a second slot.
            if (!seen.Add(key)) continue;
            keys.Add(key);
            if (keys.Count == take) break;
        }
        return keys;
    }

    /// <summary>
    /// Shortcut that runs the buy-box lookup on this service's own context.
    /// </summary>
    private async Task<Dictionary<int, ProductCard>> LoadBuyBoxByKeyAsync(
        IEnumerable<int> keys, CancellationToken ct)
        => await LoadBuyBoxByKeyAsync(_db, keys, ct);

    private async Task<Dictionary<int, ProductCard>> LoadBuyBoxByKeyAsync(
        ShopDbContext ctx, IEnumerable<int> keys, CancellationToken ct)
    {
        // Duplicate keys are removed, and an empty key list returns an empty dictionary without
        // querying.
        var distinct = keys.Distinct().ToList();
        if (distinct.Count == 0) return [];

        // کلید مثبت: شناسهٔ محصول کاتالوگ؛ کلید منفی: شناسهٔ محصول مستقل.
        var catalogIds = distinct.Where(k => k > 0).ToList();
        // Standalone keys are negated back to product ids. For example, key -42 selects product
        // 42.
        var standaloneIds = distinct.Where(k => k < 0).Select(k => -k).ToList();
        IQueryable<Product> query = VisibleOn(ctx);
        // The predicate includes only the key kinds present, so no empty Contains list is sent to
        // the database.
        if (catalogIds.Count > 0 && standaloneIds.Count > 0)
            query = query.Where(p => p.CatalogProductId != null && catalogIds.Contains(p.CatalogProductId.Value)
                                  || standaloneIds.Contains(p.Id));
        else if (catalogIds.Count > 0)
            query = query.Where(p => p.CatalogProductId != null && catalogIds.Contains(p.CatalogProductId.Value));
        else
            query = query.Where(p => standaloneIds.Contains(p.Id));

        // Offer counts are not computed per card here; each winner's OfferCount is set from its
        // group size below.
        var allCards = await ToCards(query, hideOfferCount: true)
            .ToListAsync(ct);

        return allCards
            .GroupBy(c => c.CatalogProductId ?? -c.Id)
            .ToDictionary(g => g.Key, g =>
            {
                var group = g.ToList();
                // Example: offers at 90000 out of stock, 95000 in stock and 95000 in stock with a
                // lower Id. The 95000 offer with the lower Id wins.
                var winner = group.OrderByDescending(o => !o.IsOutOfStock) // ناموجود در آخر
                             .ThenBy(o => o.FinalPrice)
                             .ThenBy(o => o.Id)
                             .First();
                // The count covers only the visible offers that were loaded for this key.
                winner.OfferCount = group.Count;
                return winner;
            });
    }

    /// <summary>
    /// Keeps the order of the keys, and silently skips keys with no winner.
    /// </summary>
    private static List<ProductCard> MapHomeRow(List<int> keys, Dictionary<int, ProductCard> winners)
    {
        var row = new List<ProductCard>(keys.Count);
        foreach (var k in keys)
            if (winners.TryGetValue(k, out var card)) row.Add(card);
        return row;
    }

    // ── لیست / جستجو / فیلتر / مرتب‌سازی / صفحه‌بندی ────────────
    public async Task<ProductListViewModel> SearchAsync(
        string? query, string? categorySlug, ProductSort sort = ProductSort.Newest,
        decimal? minPrice = null, decimal? maxPrice = null,
        bool onlyAvailable = false, bool onlyDiscounted = false,
        IReadOnlyList<string>? attributes = null, int page = 1, int pageSize = 24,
        CancellationToken ct = default,
        ShopCard? shop = null)
    {
        // Page is at least 1 and page size is held to 6..50 before the cache key is built, so
        // out-of-range values share cache entries with their clamped values.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 6, 50);

        // Blank query and slug become null, so whitespace variants map to the same cache key.
        query = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        categorySlug = string.IsNullOrWhiteSpace(categorySlug) ? null : categorySlug.Trim();
        // کلید کش شناسهٔ فروشگاه را هم دارد تا نتایج فروشگاه‌ها با هم قاطی نشوند.
        return await _cache.GetOrCreateAsync(
            CatalogCache.SearchKey(shop?.Id, query, categorySlug, sort, minPrice, maxPrice,
                onlyAvailable, onlyDiscounted, attributes, page, pageSize),
            () => BuildSearchAsync(query, categorySlug, sort, minPrice, maxPrice,
                onlyAvailable, onlyDiscounted, attributes, page, pageSize, shop, ct));
    }

    private async Task<ProductListViewModel> BuildSearchAsync(
        string? query, string? categorySlug, ProductSort sort,
        decimal? minPrice, decimal? maxPrice, bool onlyAvailable, bool onlyDiscounted,
        IReadOnlyList<string>? attributes, int page, int pageSize,
        ShopCard? shop, CancellationToken ct)
    {
        var now = DateTime.UtcNow;

        Category? current = null;
        if (!string.IsNullOrWhiteSpace(categorySlug))
            current = await _db.Categories.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Slug == categorySlug, ct);

        // A shop with Id 0 means products without a seller. Any other shop means that seller's
        // products. No shop means the whole storefront.
        IQueryable<Product> listings = shop is { Id: 0 }
            ? ActiveProducts.Where(p => p.SellerId == null)
            : shop != null ? ActiveProducts.Where(p => p.SellerId == shop.Id)
            : ActiveProducts;

        // A category filter covers the category and all its descendants, taken from the cached
        // tree. An unknown slug leaves current null and applies no category filter.
        if (current != null)
        {
            var lookup = await GetCategoryLookupAsync(ct);
            var children = CategoryTree.ChildrenOf(lookup.Values);
            var subtreeIds = CategoryTree.SubtreeOf(current.Id, children).ToList();
            listings = listings.Where(p => p.CategoryId != null
                && subtreeIds.Contains(p.CategoryId!.Value));
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            // The term is matched with Contains against the title, brand, short description and
            // SKU.
            var term = query.Trim();
            listings = listings.Where(p =>
                p.Title.Contains(term)
                || (p.Brand != null && p.Brand.Contains(term))
                || (p.ShortDescription != null && p.ShortDescription.Contains(term))
                || (p.Sku != null && p.Sku.Contains(term)));
        }

        // Price bounds and the availability filter use the product's base Price and Stock, not the
        // discounted price or variant stock.
        if (minPrice != null) listings = listings.Where(p => p.Price >= minPrice.Value);
        if (maxPrice != null) listings = listings.Where(p => p.Price <= maxPrice.Value);
        if (onlyAvailable) listings = listings.Where(p => p.Stock > 0);
        if (onlyDiscounted)
            listings = listings.Where(p => p.DiscountPercent > 0
                                         && (p.DiscountStartUtc == null || p.DiscountStartUtc <= now)
                                         && (p.DiscountEndUtc == null || p.DiscountEndUtc >= now));
        // پایهٔ Facetها: پیش از اعمال فیلتر ویژگی‌ها.
        var filtered = listings;

        // Values of the same attribute are combined with OR, and different attributes with AND. A
        // product matches when it has an active variant carrying one of the chosen values.
        var attrs = ParseAttributes(attributes);
        foreach (var (attributeName, attributeValues) in attrs)
            listings = listings.Where(p => p.Variants.Any(
                v => v.IsActive && v.AttributeName == attributeName
                 && attributeValues.Contains(v.AttributeValue)));

        List<ProductCard> products;
        int total;

        // The storefront groups offers into one entry per catalog item. A shop lists its own
        // products one by one, with OfferCount fixed at 1.
        if (shop == null)
        {
            (total, products) = await LoadStorefrontPageAsync(listings, sort, page, pageSize, ct);
        }
        else
        {
            total = await listings.CountAsync(ct);
            IQueryable<Product> ordered = sort switch
            {
                ProductSort.Cheapest     => listings.OrderBy(p => p.Price),
                ProductSort.Expensive    => listings.OrderByDescending(p => p.Price),
                ProductSort.MostViewed   => listings.OrderByDescending(p => p.ViewCount),
                ProductSort.BestSelling  => listings.OrderByDescending(p => p.SoldCount),
                ProductSort.Discount     => listings.OrderByDescending(p => p.DiscountPercent),
                _                        => listings.OrderByDescending(p => p.CreatedUtc),
            };
            // Shop paging applies Skip and Take directly to individual products.
            products = await ToCards(ordered.Skip((page - 1) * pageSize).Take(pageSize), hideOfferCount: true)
                .ToListAsync(ct);
        }

        var categories = await GetSidebarCategoriesAsync(ct);

        // Facets are built only inside a category. They come from the listings before the
        // attribute filters, so choosing a value does not hide the other values of its group.
        return new ProductListViewModel
        {
            Products = products,
            Categories = categories,
            CurrentCategory = current,
            Facets = current != null ? await BuildFacetsAsync(filtered, attrs, ct) : [],
            SelectedAttributes = [.. attrs.SelectMany(
                pair => pair.Value.Select(value => $"{pair.Key}:{value}"))],
            Query = query, Sort = sort, MinPrice = minPrice, MaxPrice = maxPrice,
            OnlyAvailable = onlyAvailable, OnlyDiscounted = onlyDiscounted,
            Page = page, PageSize = pageSize,
            TotalCount = total,
            CurrentShop = shop,
        };
    }

    /// <summary>صفحه‌بندی بر اساس کلید Buy-Box: عرضه‌های یک محصول کاتالوگ یک ردیف‌اند و
    /// برندهٔ هر ردیف با <see cref="LoadBuyBoxByKeyAsync(ShopDbContext, IEnumerable{int}, CancellationToken)"/> انتخاب می‌شود.</summary>
    private async Task<(int Total, List<ProductCard> Products)> LoadStorefrontPageAsync(
        IQueryable<Product> listings, ProductSort sort, int page, int pageSize, CancellationToken ct)
    {
        // Each listing is reduced to its group key and the columns that sorting needs, so whole
        // products are not loaded.
        var keyed = listings.Select(p => new
        {
            Key = p.CatalogProductId ?? -p.Id,
            p.CreatedUtc,
            p.Price,
            p.ViewCount,
            p.SoldCount,
            p.DiscountPercent
        });

        // Per key, Cheapest sorts by the lowest base price in the group and Expensive by the
        // highest. The other sorts use each group's highest value. The total counts groups, not
        // products.
        var groups = keyed.GroupBy(x => x.Key).Select(g => new
        {
            Key = g.Key,
            CreatedUtc = g.Max(x => x.CreatedUtc),
            MinPrice = g.Min(x => x.Price),
            MaxPrice = g.Max(x => x.Price),
            ViewCount = g.Max(x => x.ViewCount),
            SoldCount = g.Max(x => x.SoldCount),
            DiscountPercent = g.Max(x => x.DiscountPercent)
        });

        var total = await groups.CountAsync(ct);

        var finalOrdered = sort switch
        {
            ProductSort.Cheapest => groups.OrderBy(x => x.MinPrice),
            ProductSort.Expensive => groups.OrderByDescending(x => x.MaxPrice),
            ProductSort.MostViewed => groups.OrderByDescending(x => x.ViewCount),
            ProductSort.BestSelling => groups.OrderByDescending(x => x.SoldCount),
            ProductSort.Discount => groups.OrderByDescending(x => x.DiscountPercent),
            _ => groups.OrderByDescending(x => x.CreatedUtc)
        };

        // Only the keys of the requested page are read, and the winners are then loaded for just
        // those keys.
        var orderedKeys = await finalOrdered.Skip((page - 1) * pageSize).Take(pageSize)
            .Select(x => x.Key).ToListAsync(ct);

        var winners = (await LoadBuyBoxByKeyAsync(_db, orderedKeys, ct));
        var products = MapHomeRow(orderedKeys, winners);

        return (total, products);
    }

    /// <summary>فروشگاه یک فروشنده؛ شناسهٔ ۰ فروشگاه رسمی سایت است. فروشندهٔ ناموجود یا تأییدنشده null می‌دهد.</summary>
    public async Task<ProductListViewModel?> GetSellerShopAsync(
        int sellerId, string? query, ProductSort sort = ProductSort.Newest,
        decimal? minPrice = null, decimal? maxPrice = null,
        bool onlyAvailable = false, bool onlyDiscounted = false,
        IReadOnlyList<string>? attributes = null, int page = 1, int pageSize = 24,
        CancellationToken ct = default)
    {
        ShopCard? shop;
        // Seller id 0 builds the official shop from the site name, with no database lookup.
        if (sellerId == 0)
        {
            shop = new ShopCard { Id = 0, Name = await _settings.GetSiteNameAsync(ct) };
        }
        else
        {
            shop = await _db.Sellers.AsNoTracking()
                .Where(s => s.Id == sellerId && s.Status == SellerStatus.Approved)
                .Select(s => new ShopCard
                {
                    Id = s.Id,
                    Name = s.ShopName,
                    LogoUrl = s.LogoUrl,
                    Description = s.Description,
                    City = s.City,
                    Province = s.Province,
                })
                .FirstOrDefaultAsync(ct);
            // Unknown and unapproved sellers give null, so the caller can treat the shop as
            // missing.
            if (shop == null) return null;
        }

        // Shops go through the shared search path, and their cache key includes the shop's id.
        return await SearchAsync(query, null, sort, minPrice, maxPrice,
            onlyAvailable, onlyDiscounted, attributes, page, pageSize, ct, shop);
    }

    public async Task<string?> FindSlugAsync(int productId, CancellationToken ct = default)
        => await _db.Products.AsNoTracking().Where(p => p.Id == productId).Select(p => p.Slug)
                            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Returns 0 when no product has the slug, because that is the default for int. When several
    /// products share a slug, the lowest Id is returned.
    /// </summary>
    public async Task<int> FindIdBySlugAsync(string slug, CancellationToken ct = default)
        => await _db.Products.AsNoTracking()
            .Where(p => p.Slug == slug)
            .OrderBy(p => p.Id).Select(p => p.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Parses "name:value" strings at the first colon and trims both parts. For example,
    /// "Size:10:20" gives Size with value "10:20". Entries with an empty name or value are skipped,
    /// and a repeated value under the same name is kept once.
    /// </summary>
    private static Dictionary<string, List<string>> ParseAttributes(
        IReadOnlyList<string>? attributes)
    {
        var result = new Dictionary<string, List<string>>();
        if (attributes == null)
            return result;

        foreach (var item in attributes)
        {
            if (string.IsNullOrWhiteSpace(item)) continue;

            var separator = item.IndexOf(':');
            if (separator <= 0 || separator == item.Length - 1) continue;

            var name = item[..separator].Trim();
            var value = item[(separator + 1)..].Trim();
            if (name.Length == 0 || value.Length == 0) continue;

            if (!result.TryGetValue(name, out var values))
                result[name] = values = [];
            if (!values.Contains(value))
                values.Add(value);
        }

        return result;
    }

    private async Task<List<FilterFacet>> BuildFacetsAsync(
        IQueryable<Product> source, Dictionary<string, List<string>> selected,
        CancellationToken ct)
    {
        // Counts active variants per attribute name and value pair, across the source products, in
        // the database.
        var facetRows = await source.SelectMany(p => p.Variants
                .Where(v => v.IsActive))
                .GroupBy(v => new { v.AttributeName, v.AttributeValue })
                .Select(g => new { g.Key.AttributeName, g.Key.AttributeValue, Count = g.Count() })
                .ToListAsync(ct);

        // Groups with the most distinct values come first, with ties broken by name. Values whose
        // text parses as a number sort numerically, and other values follow in text order, for
        // example 2, 10, Red. A value is marked selected when it appears in the parsed filter.
        return facetRows
            .GroupBy(r => r.AttributeName)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Take(MaxFacetGroups)
            .Select(g => new FilterFacet(g.Key,
                g.OrderBy(v => SortKey(v.AttributeValue)).ThenBy(v => v.AttributeValue)
                .Take(MaxFacetValues)
                .Select(v => new FacetValue(v.AttributeValue, v.Count,
                    selected.TryGetValue(g.Key, out var values)
                    && values.Contains(v.AttributeValue)))
                .ToList()))
            .ToList();
    }

    /// <summary>
    /// Non-numeric values get double.MaxValue, which places them after every number. Parsing uses
    /// the current culture.
    /// </summary>
    private static double SortKey(string value)
        => double.TryParse(value, out var number) ? number : double.MaxValue;

    // ── جزئیات محصول ──
    public async Task<ProductDetailsViewModel?> GetDetailsAsync(
        int productId, int? userId, CancellationToken ct = default)
    {
        // A missing product is cached as the NullDetails sentinel, so repeated requests for it
        // skip the database. The sentinel is recognised by reference and turned into null.
        var model = await _cache.GetOrCreateAsync(
            CatalogCache.DetailsKey(productId),
            async () => await BuildDetailsAsync(productId, ct) ?? NullDetails);
        if (ReferenceEquals(model, NullDetails) || model == null) return null;
        // Whether the product is in the user's cart is checked per request, outside the cached
        // model.
        if (userId == null) return model;

        // «در سبد است» وابسته به کاربر است و بیرون از کش محاسبه می‌شود.
        var inCart = await _db.CartItems.AnyAsync(
            c => c.UserId == userId && c.ProductId == productId, ct);
        return model.WithInCart(inCart);
    }

    private async Task<ProductDetailsViewModel?> BuildDetailsAsync(int productId,
        CancellationToken ct)
    {
        // The product must be active and either have no seller or an approved seller. Images,
        // specs, variants and the seller are loaded for the page.
        var product = await _db.Products.AsNoTracking()
            .Include(p => p.Images).Include(p => p.Specs)
            .Include(p => p.Variants)
            .Include(p => p.Seller)
            .Where(p => p.Id == productId && p.IsActive
                && (p.SellerId == null || p.Seller!.Status == SellerStatus.Approved))
            .FirstOrDefaultAsync(ct);
        if (product == null) return null;

        var gallery = new List<string>();
        if (!string.IsNullOrWhiteSpace(product.MainImageUrl))
            gallery.Add(product.MainImageUrl);
        // Gallery images follow the main image in SortOrder. Images whose URL is already in the
        // gallery are skipped.
        gallery.AddRange(product.Images.OrderBy(i => i.SortOrder)
            .Select(i => i.Url).Where(u => !gallery.Contains(u)));

        // Active variants are grouped by attribute name and ordered by SortOrder, then Id.
        var variants = product.Variants.Where(v => v.IsActive)
            .GroupBy(v => v.AttributeName)
            .Select(g => new VariantGroup(g.Key,
                g.OrderBy(v => v.SortOrder).ThenBy(v => v.Id).ToList()))
            .ToList();

        var offers = await LoadOffersAsync(product, ct);
        var related = await LoadRelatedAsync(product, ct);

        // مسیر دسته از درخت کش‌شدهٔ دسته‌ها ساخته می‌شود.
        var breadcrumb = new List<Category>();
        if (product.CategoryId is int catId)
        {
            var lookup = await GetCategoryLookupAsync(ct);
            int? id = catId;
            // Walks up ParentId through the cached tree and inserts each category at the front, so
            // the root comes first. The walk stops at a null parent or at an id missing from the
            // tree.
            while (id != null && lookup.TryGetValue(id.Value, out var c))
            {
                breadcrumb.Insert(0, c);
                id = c.ParentId;
            }
        }

        return new ProductDetailsViewModel
        {
            Product = product,
            Gallery = gallery,
            VariantGroups = variants,
            Related = related,
            Breadcrumb = breadcrumb,
            SellerName = product.Seller?.ShopName ?? await _settings.GetSiteNameAsync(ct),
            SellerId = product.SellerId,
            SellerMinOrderAmount = product.Seller?.MinOrderAmount
                ?? await OfficialMinOrderAmountAsync(ct),
            Offers = offers,
        };
    }

    private Task<decimal> OfficialMinOrderAmountAsync(CancellationToken ct)
        => _settings.GetDecimalAsync("Orders:OfficialMinOrderAmount",
            0m, ct);

    private async Task<List<ProductOffer>> LoadOffersAsync(Product product,
        CancellationToken ct)
    {
        // Products without a catalog item have no offer list.
        if (product.CatalogProductId is not int catalogId)
            return [];

        var officialName = await _settings.GetSiteNameAsync(ct);
        var officialMinOrder = await OfficialMinOrderAmountAsync(ct);

        // Loads every visible offer of the same catalog item. Offers without a seller take the
        // site name and the official minimum order amount.
        var offers = await ActiveProducts
            .Where(p => p.CatalogProductId == catalogId)
            .Select(p => new ProductOffer
            {
                ProductId = p.Id,
                Slug = p.Slug,
                SellerId = p.SellerId,
                SellerName = p.Seller != null ? p.Seller.ShopName : officialName,
                MinOrderAmount = p.Seller != null ? p.Seller.MinOrderAmount : officialMinOrder,
                Price = p.Price,
                DiscountPercent = p.DiscountPercent,
                DiscountStartUtc = p.DiscountStartUtc,
                DiscountEndUtc = p.DiscountEndUtc,
                UnitPriceConsumer = p.UnitPriceConsumer,
                UnitPriceSeller = p.UnitPriceSeller,
                UnitPriceDisplay = p.UnitPriceDisplay,
                Stock = p.Stock,
                ShippingCost = p.ShippingCost,
                DeliveryDays = p.DeliveryDays,
                RatingAverage = p.RatingAverage,
                RatingCount = p.RatingCount,
            })
            .ToListAsync(ct);

        // Offers follow the same order as the buy-box winner, so the best offer is the one the
        // listing cards show.
        offers = offers
            .OrderByDescending(o => !o.IsOutOfStock)
            .ThenBy(o => o.FinalPrice)
            .ThenBy(o => o.ProductId)
            .ToList();

        // IsSelected marks the offer the page is showing.
        foreach (var offer in offers)
            offer.IsSelected = offer.ProductId == product.Id;

        // The best offer is the first in-stock offer, or the first offer when every offer is out
        // of stock.
        var best = offers.FirstOrDefault(o => !o.IsOutOfStock) ?? offers.FirstOrDefault();
        if (best != null) best.IsBestOffer = true;

        return offers;
    }

    private async Task<List<ProductCard>> LoadRelatedAsync(Product product, CancellationToken ct)
    {
        // Related products come from the same category and leave out this product and its sibling
        // offers. Up to 8 keys are ranked by view count, and each is then resolved to its buy-box
        // winner.
        if (product.CategoryId is not int categoryId) return [];

        var source = RankableOn(_db)
            .Where(p => p.CategoryId == categoryId && p.Id != product.Id);
        if (product.CatalogProductId is int catalogId)
            source = source.Where(p => p.CatalogProductId != catalogId);

        var keys = await RankCatalogKeysAsync(source, HomeRowSort.MostViewed, ct, 8);
        var winners = await LoadBuyBoxByKeyAsync(keys, ct);
        
        return MapHomeRow(keys, winners);
    }

    /// <summary>
    /// The tree is cached and shared by category filtering, breadcrumbs and the sidebar and home
    /// counts.
    /// </summary>
    private Task<Dictionary<int, Category>> GetCategoryLookupAsync(CancellationToken ct)
        => _cache.GetOrCreateAsync("catalog-category-tree",
            () => BuildCategoryLookupAsync(ct));

    /// <summary>
    /// Only Id, ParentId, Name and Slug are loaded, so the cached categories carry no other fields.
    /// </summary>
    private async Task<Dictionary<int, Category>> BuildCategoryLookupAsync(
        CancellationToken ct)
        => await _db.Categories.AsNoTracking()
            .Select(c => new Category { Id = c.Id, ParentId = c.ParentId,
                Name = c.Name, Slug = c.Slug })
            .ToDictionaryAsync(c => c.Id, ct);
    
    private Task<List<CategoryCard>> GetSidebarCategoriesAsync(CancellationToken ct)
        => _cache.GetOrCreateAsync("catalog-categories",
            () => BuildSidebarCategoriesAsync(ct));

    /// <summary>
    /// Lists all active categories, each with a product count over its whole subtree. The counts
    /// come from one grouped query over every category.
    /// </summary>
    private async Task<List<CategoryCard>> BuildSidebarCategoriesAsync(CancellationToken ct)
    {
        var raw = await _db.Categories.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new { c.Id, c.Name, c.Slug, c.ImageUrl, c.IconEmoji })
            .ToListAsync(ct);
        if (raw.Count == 0)
            return [];

        var byId = await CountProductsByCategoryAsync(_db, null, ct);
        var children = CategoryTree.ChildrenOf((await GetCategoryLookupAsync(ct)).Values);
        return [.. raw.Select(c => new CategoryCard(c.Id, c.Name, c.Slug, c.ImageUrl, c.IconEmoji,
            CategoryTree.CountIn(CategoryTree.SubtreeOf(c.Id, children), byId)))];
    }

    /// <summary>
    /// The view is only handed to the counter here, and this method does not write to the database.
    /// </summary>
    public Task IncrementViewAsync(int productId, CancellationToken ct = default)
    {
        _viewCounter.Add(productId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads active top-level categories with two levels of active children, using filtered
    /// includes. AsSplitQuery loads each included level in a separate SQL query.
    /// </summary>
    public Task<List<Category>> GetMenuCategoriesAsync(CancellationToken ct = default) =>
        _cache.GetOrCreateAsync("catalog-menu", async () => await _db.Categories.AsNoTracking()
            .Include(c => c.Children.Where(x => x.IsActive)) // زیردسته‌های غیرفعال از منو حذف می‌شوند
            .ThenInclude(c => c.Children.Where(x => x.IsActive))
            .Where(c => c.IsActive && c.ParentId == null)
            .AsSplitQuery()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .ToListAsync(ct));
}
