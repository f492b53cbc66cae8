/*
 * Integration tests for the storefront that seed rows through app.WithDbAsync, clear the catalog
 * cache, then call controller actions directly and check both the returned view models and the
 * rendered, HTML-decoded markup. Most tests build their data with AddShelfAsync, whose shared
 * unique word lets a search or category query pick out only that test's products. Any write to
 * catalog data must be followed by InvalidateAsync before a controller reads it. The last test
 * goes through a real HTTP client instead of a controller call to reach the error page through the
 * full request pipeline.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class StorefrontTests(ShopApp app)
{
    /// <summary>Renders the result; the program HTML-encodes Persian text, so the page is decoded.</summary>
    private static async Task<string> Render<T>(ControllerCall<T> call, IActionResult result) where T : Controller
        => WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>
    /// A category with a subcategory and three products whose titles share a unique word:
    /// Cheap (100,000, red), Mid (250,000, blue, in the subcategory), Dear (900,000, red and L).
    /// </summary>
    private sealed record Shelf(Category Category, Category Sub, Product Cheap, Product Mid, Product Dear, string Word);

    /// <summary>
    /// Inserts the categories and products in one save, then clears the catalog cache so the
    /// controllers read the new rows. It returns the saved entities, so their generated Ids and
    /// Slugs are ready for building URLs.
    /// </summary>
    private async Task<Shelf> AddShelfAsync()
    {
        // Appended to every title and category name, this word lets a search return exactly the
        // three shelf products and nothing from other tests.
        var word = ShopApp.Unique("kala");
        var shelf = await app.WithDbAsync(async db =>
        {
            // ShowOnHome makes this category eligible for a home-page card, and SortOrder -1000 is
            // its ordering value. Slugs come from ShopApp.Unique so that repeated runs against the
            // same database don't collide.
            var category = new Category { Name = "دسته " + word, Slug = ShopApp.Unique("cat"), ShowOnHome = true, SortOrder = -1000 };
            var sub = new Category { Name = "زیردسته " + word, Slug = ShopApp.Unique("sub"), Parent = category };
            // Every product gets Stock 5, and each variant gets Stock 3 with a SortOrder equal to
            // its position in the arguments. The first pair passed therefore has SortOrder 0.
            Product P(string title, decimal price, Category c, params (string Name, string Value)[] variants) => new()
            {
                Title = title + " " + word, Slug = ShopApp.Unique("p"), Price = price, Stock = 5, Category = c,
                Variants = [.. variants.Select((v, i) => new ProductVariant { AttributeName = v.Name, AttributeValue = v.Value, Stock = 3, SortOrder = i })],
            };
            // Mid is the only product placed in the subcategory. Dear is the only one with two
            // variants, which gives the attribute filter a product matching red that also carries
            // a second attribute.
            var s = new Shelf(category, sub, P("ارزان", 100_000, category, ("رنگ", "قرمز")), P("میانه", 250_000, sub, ("رنگ", "آبی")),
                P("گران", 900_000, category, ("رنگ", "قرمز"), ("سایز", "L")), word);
            db.Categories.AddRange(category, sub);
            db.Products.AddRange(s.Cheap, s.Mid, s.Dear);
            await db.SaveChangesAsync();
            return s;
        });
        await InvalidateAsync();
        return shelf;
    }

    /// <summary>
    /// A new scope resolves CatalogCache from the app's services, so the invalidation reaches the
    /// cache instance that the controllers use.
    /// </summary>
    private async Task InvalidateAsync()
    {
        await using var scope = app.Scope();
        await ((CatalogCache)scope.ServiceProvider.GetService(typeof(CatalogCache))!).InvalidateAsync();
    }

    /// <summary>
    /// Fails the test unless the action returned a view whose model is a ProductListViewModel. The
    /// titles come back in the model's order, so callers can assert the sorting.
    /// </summary>
    private static List<string> Titles(IActionResult result) =>
        [.. ((ProductListViewModel)Assert.IsType<ViewResult>(result).Model!).Products.Select(p => p.Title)];

    [Fact]
    public async Task Home_shows_the_sliders_the_category_cards_and_the_product_rows()
    {
        var shelf = await AddShelfAsync();
        var slider = ShopApp.Unique("slide");
        await app.WithDbAsync(async db =>
        {
            db.Sliders.Add(new Slider { Title = slider, ImageUrl = "/img/placeholder-product.svg", LinkUrl = "/Products" });
            // ExecuteUpdateAsync writes IsFeatured straight to the database without tracking. The
            // following SaveChangesAsync only stores the slider.
            await db.Products.Where(p => p.Id == shelf.Dear.Id).ExecuteUpdateAsync(s => s.SetProperty(p => p.IsFeatured, true));
            return await db.SaveChangesAsync();
        });
        await InvalidateAsync();

        await using var call = app.Controller<HomeController>();
        var html = await Render(call, await call.Controller.Index(default));
        Assert.Contains(slider, html);
        // The count is 3 because the category card includes Cheap and Dear plus Mid from the
        // subcategory.
        Assert.Contains($"href=\"{ShopUrls.Category(shelf.Category.Slug)}\"", html);
        // The card counts the subcategory's product too.
        Assert.Matches($"دسته {shelf.Word}</b>\\s*<small class=\"muted\">3 کالا", html);
        var newest = html.IndexOf("تازه‌ترین کالاها", StringComparison.Ordinal);
        Assert.True(newest > 0);
        Assert.Contains(shelf.Cheap.Title, html[newest..]);
        Assert.Contains($"href=\"{ShopUrls.Product(shelf.Mid.Id, shelf.Mid.Slug)}\"", html);
        var featured = html.IndexOf("پیشنهاد ویژه", StringComparison.Ordinal);
        // Searching from the featured heading and requiring the hit to come before the
        // newest-products heading proves Dear is inside the featured row, not only in the newest
        // list.
        Assert.InRange(html.IndexOf(shelf.Dear.Title, featured, StringComparison.Ordinal), featured, newest);
    }

    [Fact]
    public async Task Search_category_attribute_price_filters_and_sort_list_the_right_products()
    {
        var s = await AddShelfAsync();
        await using var call = app.Controller<ProductsController>();
        var products = call.Controller;

        var found = await products.Index(s.Word, null);
        // Both lists are ordered before comparing, because the default sort order isn't what this
        // assertion checks.
        Assert.Equal(new[] { s.Cheap.Title, s.Mid.Title, s.Dear.Title }.Order(), Titles(found).Order());
        var html = await Render(call, found);
        Assert.Contains(s.Cheap.Title, html);
        Assert.Contains($"value=\"{s.Word}\"", html);

        // A category lists its subtree, with its variant facets as attr=name:value links.
        var category = await products.Index(null, s.Category.Slug);
        // Querying the parent slug returns all three products, Mid included. Querying the
        // subcategory's slug below returns only Mid.
        Assert.Equal(3, Titles(category).Count);
        html = await Render(call, category);
        // The facet is matched in its URL-escaped form because the rendered href holds the escaped
        // name:value pair.
        var red = Uri.EscapeDataString("رنگ:قرمز");
        Assert.Contains($"href=\"{ShopUrls.Category(s.Category.Slug)}?attr={red}\"", html);
        Assert.Contains($"href=\"{ShopUrls.Category(s.Category.Slug)}?sort=Cheapest\"", html);
        Assert.Equal([s.Mid.Title], Titles(await products.Index(null, s.Sub.Slug)));

        // Red matches Cheap (100,000) and Dear (900,000), and the cheapest sort puts Cheap first.
        Assert.Equal([s.Cheap.Title, s.Dear.Title], Titles(await products.Index(null, s.Category.Slug, ProductSort.Cheapest, attr: ["رنگ:قرمز"])));
        // Only Mid (250,000) falls in the 200,000 to 500,000 range. Cheap is below it and Dear is
        // above it.
        Assert.Equal([s.Mid.Title], Titles(await products.Index(null, s.Category.Slug, minPrice: 200_000, maxPrice: 500_000)));
        Assert.Equal([s.Cheap.Title, s.Mid.Title, s.Dear.Title], Titles(await products.Index(null, s.Category.Slug, ProductSort.Cheapest)));
        var dear = await products.Index(s.Word, null, ProductSort.Expensive);
        Assert.Equal([s.Dear.Title, s.Mid.Title, s.Cheap.Title], Titles(dear));
        html = await Render(call, dear);
        Assert.True(html.IndexOf(s.Dear.Title, StringComparison.Ordinal) < html.IndexOf(s.Cheap.Title, StringComparison.Ordinal));
        // None of the shelf products has a DiscountPercent, so the discounted-only filter leaves
        // the search empty.
        Assert.Empty(Titles(await products.Index(s.Word, null, onlyDiscounted: true)));
    }

    [Fact]
    public async Task Search_ignores_letter_case_in_title_brand_and_sku()
    {
        var word = ShopApp.Unique("Galaxy");
        var product = new Product { Title = "Samsung " + word, Brand = "Brand" + word, Sku = "SKU-" + word, Slug = ShopApp.Unique("p"), Price = 5000, Stock = 1 };
        await app.WithDbAsync(db => { db.Products.Add(product); return db.SaveChangesAsync(); });
        await InvalidateAsync();

        await using var call = app.Controller<ProductsController>();
        // Each term is the lower-cased form of what was stored in the title, the brand or the SKU,
        // so a match proves the search ignores letter case in each field.
        foreach (var term in new[] { "samsung " + word.ToLowerInvariant(), "brand" + word.ToLowerInvariant(), "sku-" + word.ToLowerInvariant() })
            Assert.Equal([product.Title], Titles(await call.Controller.Index(term, null)));
    }

    [Fact]
    public async Task An_approved_sellers_shop_lists_only_its_products_and_others_are_404()
    {
        var word = ShopApp.Unique("shopword");
        var owner = await app.AddUserAsync();
        var pendingOwner = await app.AddUserAsync();
        var (seller, pending) = await app.WithDbAsync(async db =>
        {
            var seller = new Seller { UserId = owner.Id, ShopName = "فروشگاه " + word, Status = SellerStatus.Approved, City = "تهران" };
            var pending = new Seller { UserId = pendingOwner.Id, ShopName = "معلق " + word, Status = SellerStatus.Pending };
            db.Sellers.AddRange(seller, pending);
            db.Products.AddRange(
                new Product { Title = "کالای فروشنده " + word, Slug = ShopApp.Unique("p"), Price = 5000, Stock = 1, Seller = seller },
                new Product { Title = "کالای فروشگاه " + word, Slug = ShopApp.Unique("p"), Price = 6000, Stock = 1 },
                new Product { Title = "کالای معلق " + word, Slug = ShopApp.Unique("p"), Price = 7000, Stock = 1, Seller = pending });
            await db.SaveChangesAsync();
            return (seller, pending);
        });
        await InvalidateAsync();

        // The "Shop" argument picks the action whose view Render uses.
        await using var call = app.Controller<ProductsController>(null, "Shop");
        var shopUrl = ShopUrls.Shop(seller.Id, seller.ShopName);
        var result = await call.Controller.Shop(seller.Id, ShopUrls.ShopSlug(seller.ShopName), word);
        Assert.Equal(["کالای فروشنده " + word], Titles(result));
        var html = await Render(call, result);
        Assert.Contains(seller.ShopName, html);
        Assert.Contains("تهران", html);
        // Sort links on the shop page keep the search term and point back to the shop's own URL.
        // The search form posts there too.
        Assert.Contains($"href=\"{shopUrl}?q={word}&sort=Cheapest\"", html);
        Assert.Contains($"action=\"{shopUrl}\"", html);
        // The search outside the shop shows the site's and the approved seller's products only.
        Assert.Equal(2, Titles(await call.Controller.Index(word, null)).Count);

        // A null slug redirects to the canonical shop URL built from the id and the shop name.
        Assert.Equal(shopUrl, Assert.IsType<RedirectResult>(await call.Controller.Shop(seller.Id, null!, null)).Url);
        // A shop whose seller is still pending returns 404, the same as an id with no seller.
        Assert.IsType<NotFoundResult>(await call.Controller.Shop(pending.Id, "x", null));
        Assert.IsType<NotFoundResult>(await call.Controller.Shop(int.MaxValue, "x", null));
    }

    [Fact]
    public async Task Product_page_shows_price_variants_offers_form_and_approved_reviews_and_a_wrong_slug_redirects()
    {
        var s = await AddShelfAsync();
        var buyer = await app.AddUserAsync(name: "خریدار " + s.Word);
        var approved = ShopApp.Unique("approved-comment");
        var pending = ShopApp.Unique("pending-comment");
        await app.WithDbAsync(async db =>
        {
            var p = await db.Products.SingleAsync(x => x.Id == s.Dear.Id);
            p.DiscountPercent = 10;
            p.Images.Add(new ProductImage { Url = "/img/gallery-" + s.Word + ".svg" });
            p.Specs.Add(new ProductSpec { Name = "جنس", Value = "چرم" });
            db.ProductReviews.AddRange(
                new ProductReview { ProductId = p.Id, UserId = buyer.Id, Rating = 5, Comment = approved, Status = ReviewStatus.Approved },
                new ProductReview { ProductId = p.Id, UserId = buyer.Id, Rating = 1, Comment = pending, Status = ReviewStatus.Pending });
            return await db.SaveChangesAsync();
        });
        await InvalidateAsync();

        await using var call = app.Controller<ProductsController>(null, "Details");
        var html = await Render(call, await call.Controller.Details(s.Dear.Id, s.Dear.Slug, default));
        // A 10 percent discount on 900,000 gives 900,000 × 0.9 = 810,000 as the shown price. The
        // undiscounted 900,000 shows as the old price.
        Assert.Contains(810_000m.ToString("N0") + " تومان", html);
        Assert.Contains("<span class=\"old-price\">" + 900_000m.ToString("N0"), html);
        Assert.Contains("/img/gallery-" + s.Word + ".svg", html);
        Assert.Contains("چرم", html);
        Assert.Contains("<legend>سایز</legend>", html);
        Assert.Contains("قرمز", html);
        Assert.Contains("action=\"/Cart/Add\"", html);
        // These are the fields the add-to-cart form must post to /Cart/Add.
        foreach (var field in new[] { "productId", "variantId", "quantity", "returnUrl" })
            Assert.Contains($"name=\"{field}\"", html);
        Assert.Contains(approved, html);
        Assert.Contains("خریدار " + s.Word, html);
        // Only approved reviews are rendered, so the pending comment from the same buyer must be
        // missing.
        Assert.DoesNotContain(pending, html);
        Assert.Contains("برای ثبت نظر وارد حساب کاربری خود شوید.", html);

        // A wrong slug redirects to the canonical product URL, and BySlug resolves a bare slug to
        // that same URL. An unknown slug or id returns 404.
        Assert.Equal(ShopUrls.Product(s.Dear.Id, s.Dear.Slug),
            Assert.IsType<RedirectResult>(await call.Controller.Details(s.Dear.Id, "wrong", default)).Url);
        Assert.Equal(ShopUrls.Product(s.Dear.Id, s.Dear.Slug),
            Assert.IsType<RedirectResult>(await call.Controller.BySlug(s.Dear.Slug, default)).Url);
        Assert.IsType<NotFoundResult>(await call.Controller.BySlug(ShopApp.Unique("none"), default));
        Assert.IsType<NotFoundResult>(await call.Controller.Details(int.MaxValue, "x", default));
    }

    [Fact]
    public async Task A_buyers_review_is_stored_pending_and_an_admin_reply_is_shown_under_it()
    {
        var s = await AddShelfAsync();
        var buyer = await app.AddUserAsync(name: "نظردهنده");
        var admin = await app.AddUserAsync(isAdmin: true, name: "مدیر");
        var comment = ShopApp.Unique("کیفیت خوب");
        var reply = ShopApp.Unique("ممنون از شما");

        await using (var call = app.Controller<ProductsController>(buyer, "Review"))
        {
            // The review posts with no parent id and a rating of 4, then redirects to the product
            // page's reviews anchor.
            var back = Assert.IsType<RedirectResult>(await call.Controller.Review(s.Cheap.Id, null, 4, comment, default));
            Assert.Equal(ShopUrls.Product(s.Cheap.Id, s.Cheap.Slug) + "#reviews", back.Url);
            // Action("Details") switches the call to the Details view while keeping the same
            // signed-in buyer. The page shows a pending notice, but the comment itself stays
            // hidden until it is approved.
            var html = await Render(call.Action("Details"), await call.Controller.Details(s.Cheap.Id, s.Cheap.Slug, default));
            Assert.Contains("نظر شما ثبت شده و در انتظار تایید مدیر است.", html);
            Assert.DoesNotContain(comment, html);
        }
        var review = await app.WithDbAsync(db => db.ProductReviews.SingleAsync(r => r.Comment == comment));
        Assert.Equal((ReviewStatus.Pending, 4, buyer.Id), (review.Status, review.Rating!.Value, review.UserId));

        await using (var call = app.Controller<ProductsController>(admin, "Review"))
        {
            // A reply needs an approved review.
            await call.Controller.Review(s.Cheap.Id, review.Id, null, reply, default);
            // The admin's reply is refused with an error in TempData while the parent review is
            // still pending.
            Assert.Equal("نظری که به آن پاسخ می‌دهید در دسترس نیست.", call.Controller.TempData["Error"]);
            // After approval through ReviewService, the same reply call succeeds and is published
            // at once.
            Assert.True((await call.Get<ReviewService>().SetStatusAsync(review.Id, ReviewStatus.Approved, null, admin.Id)).Ok);
            await call.Controller.Review(s.Cheap.Id, review.Id, null, reply, default);
            Assert.Equal("پاسخ شما منتشر شد.", call.Controller.TempData["Success"]);
            var html = await Render(call.Action("Details"), await call.Controller.Details(s.Cheap.Id, s.Cheap.Slug, default));
            var at = html.IndexOf(comment, StringComparison.Ordinal);
            Assert.True(at > 0);
            // Matching from the comment's position ensures the reply is rendered in a replies list
            // under this review, not somewhere else on the page.
            Assert.Matches("review-replies\">\\s*<li class=\"review-item is-reply\">[\\s\\S]*پاسخ فروشگاه[\\s\\S]*" + reply, html[at..]);
            Assert.Contains($"name=\"parentId\" value=\"{review.Id}\"", html);
        }
        var stored = await app.WithDbAsync(db => db.ProductReviews.SingleAsync(r => r.Comment == reply));
        // The stored reply is approved immediately, marked as a staff reply, and linked to the
        // buyer's review through ParentId.
        Assert.Equal((ReviewStatus.Approved, true, review.Id), (stored.Status, stored.IsStaffReply, stored.ParentId!.Value));
    }

    [Fact]
    public async Task About_terms_and_custom_pages_show_published_content()
    {
        await using var call = app.Controller<PagesController>(null, "Show");
        Assert.Contains("<h1>درباره ما</h1>", await Render(call, await call.Controller.About(default)));
        Assert.Contains("<h1>قوانین و مقررات</h1>", await Render(call, await call.Controller.Terms(default)));

        var slug = ShopApp.Unique("page");
        await app.WithDbAsync(async db =>
        {
            db.ContentPages.AddRange(
                new ContentPage { Slug = slug, Title = "راهنمای خرید", Body = "<p>متن " + slug + "</p>", IsPublished = true },
                new ContentPage { Slug = slug + "-draft", Title = "پیش‌نویس", Body = "x" });
            return await db.SaveChangesAsync();
        });
        Assert.Contains("<p>متن " + slug + "</p>", await Render(call, await call.Controller.Show(slug, default)));
        Assert.IsType<NotFoundResult>(await call.Controller.Show(slug + "-draft", default));
        // The reserved "about" slug redirects to the dedicated /about route instead of rendering a
        // content page.
        Assert.Equal("/about", Assert.IsType<RedirectResult>(await call.Controller.Show("about", default)).Url);
    }

    [Fact]
    public async Task Contact_form_stores_a_message_and_refuses_an_empty_one_and_a_filled_honeypot()
    {
        var text = ShopApp.Unique("سلام، سفارشم کی می‌رسد؟");
        await using var call = app.Controller<PagesController>(null, "Contact");
        var html = await Render(call, await call.Controller.Contact(default));
        Assert.Contains("<h1>تماس با ما</h1>", html);
        Assert.Contains("action=\"/contact\"", html);
        // Website is the hidden honeypot field. The anti-forgery token must also be present in the
        // form.
        Assert.Contains("name=\"Website\"", html);
        Assert.Contains("__RequestVerificationToken", html);

        // A whitespace-only message re-renders the form with an error and keeps the name the
        // visitor entered.
        var empty = Assert.IsType<ViewResult>(await call.Controller.Contact(new ContactFormModel { Name = "علی", Phone = "09120000000", Message = " " }, default));
        html = await Render(call, empty);
        Assert.Contains("<div class=\"alert error\">متن پیام را وارد کنید.</div>", html);
        Assert.Contains("value=\"علی\"", html);

        var bot = await call.Controller.Contact(new ContactFormModel { Name = "ربات", Phone = "09120000000", Message = text + " bot", Website = "http://spam.example" }, default);
        // A filled honeypot gets the same redirect as a real submission. Since its message also
        // starts with text, the Single check below proves it was not stored.
        Assert.Equal("/contact", Assert.IsType<RedirectResult>(bot).Url);

        var sent = await call.Controller.Contact(new ContactFormModel { Name = "علی", Phone = "09120000000", Subject = "پیگیری", Message = text }, default);
        Assert.Equal("/contact", Assert.IsType<RedirectResult>(sent).Url);
        var stored = await app.WithDbAsync(db => db.ContactMessages.Where(m => m.Message.StartsWith(text)).ToListAsync());
        Assert.Equal(("علی", "پیگیری", text), (Assert.Single(stored).Name, stored[0].Subject, stored[0].Message));
    }

    [Fact]
    public async Task Error_page_renders_and_is_reachable_behind_the_licence_guard()
    {
        await using var call = app.Controller<HomeController>(null, "Error");
        Assert.Contains("خطایی رخ داد", await Render(call, call.Controller.Error()));

        // With redirects disabled, a 200 response proves the licence guard lets /Home/Error
        // through and doesn't redirect it elsewhere.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.GetAsync("/Home/Error");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("خطایی رخ داد", WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
    }
}
