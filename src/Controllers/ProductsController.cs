/*
 * Serves the public product catalogue: catalogue search, product detail pages, seller shop pages,
 * and review posting. Each page action loads its model from CatalogService. The detail and shop
 * actions then compare the URL slug with the stored one and send a permanent redirect on any
 * mismatch, so each page has one canonical address. Reviews come from ReviewService, and posting
 * one always ends in a redirect back to the product.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

public class ProductsController : ShopControllerBase
{
    private readonly CatalogService _catalog;
    private readonly ReviewService _reviews;

    public ProductsController(CatalogService catalog, ReviewService reviews)
    {
        _catalog = catalog;
        _reviews = reviews;
    }

    // جستجوی عمومی محصولات
    [OutputCache(PolicyName = "shop-public-page")]
    public async Task<IActionResult> Index(string? q, string? slug, ProductSort sort = ProductSort.Newest,
        decimal? minPrice = null, decimal? maxPrice = null, bool onlyAvailable = false,
        bool onlyDiscounted = false, [FromQuery(Name = "attr")] string?[]? attr = null, int page = 1, CancellationToken ct = default)
    {
        // The page size is fixed at 24, and every filter from the query string is passed through
        // unchanged.
        var model = await _catalog.SearchAsync(q, slug, sort, minPrice, maxPrice,
            onlyAvailable, onlyDiscounted, attr, page, 24, ct);
        return View(model);
    }

    // جزئیات یک محصول
    [Route("p/{id:int}/{slug?}")]
    [OutputCache(PolicyName = "shop-product-page")]
    public async Task<IActionResult> Details(int id, string slug, CancellationToken ct)
    {
        // A null model means no product matched the id for this user, and the request gets a 404.
        var model = await _catalog.GetDetailsAsync(id, CurrentUserId, ct);
        if (model == null) return NotFound();

        // اگر اسلاگ غلط بود، با کد 301 به نسخهٔ درست هدایت می‌شود (سئو)
        if (!string.Equals(slug, model.Product.Slug, StringComparison.Ordinal))
            return RedirectPermanent(ShopUrls.Product(model.Product.Id, model.Product.Slug));

        // The sibling product ids are passed along with the product id, so the review lookup
        // covers those products as well.
        ViewBag.Reviews = await _reviews.GetForProductAsync(id, CurrentUserId, model.SiblingProductIds, ct);

        // بازدید را فقط یک‌بار در هر درخواست بشمار
        if (!HttpContext.Items.ContainsKey("shop-view-counted"))
            await _catalog.IncrementViewAsync(model.Product.Id, ct);

        return View(model);
    }

    // انتقال آدرس‌های /p/{slug} به نسخهٔ دارای شناسه
    [Route("p/{slug}")]
    public async Task<IActionResult> BySlug(string slug, CancellationToken ct)
    {
        var id = await _catalog.FindIdBySlugAsync(slug, ct);
        // An id of 0 means no match. On a match, the redirect URL is built from the requested
        // slug, not a stored one.
        return id != 0 ? RedirectPermanent(ShopUrls.Product(id, slug)) : NotFound();
    }

    // ثبت نظر محصول
    [Authorize]
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Review(int productId, long? parentId, int? rating, string? comment, CancellationToken ct)
    {
        // The null-forgiving Value relies on [Authorize] to ensure a signed-in user. The ok and
        // published flags together pick which message is shown.
        var (ok, published, msg) = await _reviews.SubmitAsync(CurrentUserId!.Value, productId, parentId, rating, comment, IsAdmin, ct);
        var isReply = parentId.HasValue;
        if (!ok) Error(msg);
        else if (published) Success(isReply ? "پاسخ شما منتشر شد." : "نظر شما ثبت و منتشر شد.");
        else Success(isReply ? "پاسخ شما ثبت شد و پس از تایید مدیر نمایش داده می‌شود." : "نظر شما ثبت شد و پس از تایید مدیر نمایش داده می‌شود.");
        var slug = await _catalog.FindSlugAsync(productId, ct);
        // If the product's slug cannot be found, the user goes to the site root. Otherwise they
        // return to the product page, jumping to its reviews anchor.
        return Redirect(slug == null ? "/" : ShopUrls.Product(productId, slug) + "#reviews");
    }

    // فروشگاه یک فروشنده: جستجو/مرتب‌سازی داخل فروشگاه
    [Route("s/{id:int}/{slug?}")]
    [OutputCache(PolicyName = "shop-public-page")]
    public async Task<IActionResult> Shop(int id, string slug, string? q, ProductSort sort = ProductSort.Newest,
        decimal? minPrice = null, decimal? maxPrice = null, bool onlyAvailable = false, bool onlyDiscounted = false,
        [FromQuery(Name = "attr")] string?[]? attr = null, int page = 1, CancellationToken ct = default)
    {
        var model = await _catalog.GetSellerShopAsync(id, q, sort, minPrice, maxPrice, onlyAvailable, onlyDiscounted, attr, page, 24, ct);
        if (model == null) return NotFound();
        var expected = ShopUrls.ShopSlug(model.CurrentShop.Name);
        // A missing slug is compared as an empty string. The redirect appends the original query
        // string, so filters and the page number survive.
        if (!string.Equals(slug ?? "", expected, StringComparison.Ordinal))
            return RedirectPermanent(ShopUrls.Shop(id, model.CurrentShop.Name) + Request.QueryString);
        // Seller shop results reuse the Index view.
        return View("Index", model);
    }
}
