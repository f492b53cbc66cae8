/*
 * Drives SellerController end to end against the shared ShopApp host. Each step builds a call for
 * a user and action with app.Controller and invokes the action method directly. It then checks the
 * redirect target, TempData, ViewBag or rendered HTML, and reads the database through
 * app.WithDbAsync to confirm what was stored. Helpers create an approved seller, listings, and a
 * buyer's paid order through CartService and OrderService, so seller pages see real order parts.
 * WithSettingAsync flips one SettingsService key for a block, because settings are shared by every
 * test in the collection.
 */
using System.Net;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Providers;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class SellerTests(ShopApp app)
{
    /// <summary>
    /// Renders the view and HTML-decodes it, so Persian text and quoted attribute values can be
    /// matched literally.
    /// </summary>
    private static async Task<string> Render<T>(ControllerCall<T> call, IActionResult result) where T : Controller
        => WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>
    /// Returns null for any result that is not a redirect to an action, so asserting on it checks
    /// both the result type and the target.
    /// </summary>
    private static string? Action(IActionResult result) => (result as RedirectToActionResult)?.ActionName;

    /// <summary>
    /// Reads the current value of the setting, sets the new one in its own scope, runs the work,
    /// and restores the old value in finally, even if the work throws. A key that had no value is
    /// restored as an empty string, not removed.
    /// </summary>
    private async Task<T> WithSettingAsync<T>(string key, string value, Func<Task<T>> work)
    {
        string? before;
        await using (var scope = app.Scope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            before = await settings.GetAsync(key);
            await settings.SetAsync(key, value);
        }
        try { return await work(); }
        finally
        {
            await using var scope = app.Scope();
            await scope.ServiceProvider.GetRequiredService<SettingsService>().SetAsync(key, before ?? "");
        }
    }

    /// <summary>
    /// Inserts the seller row directly as Approved with an ApprovedUtc time, skipping registration,
    /// so panel actions are open at once; ShopName is unique per call.
    /// </summary>
    private async Task<(ShopUser User, Seller Seller)> ApprovedSellerAsync()
    {
        var user = await app.AddUserAsync(name: "فروشنده");
        var seller = await app.WithDbAsync(async db =>
        {
            var s = new Seller
            {
                UserId = user.Id, ShopName = ShopApp.Unique("shop"), OwnerName = "مالک", Address = "تهران",
                Iban = "IR820540102680020817909002", Status = SellerStatus.Approved, ApprovedUtc = DateTime.UtcNow
            };
            db.Sellers.Add(s);
            await db.SaveChangesAsync();
            return s;
        });
        return (user, seller);
    }

    /// <summary>
    /// Adds a listing owned by the seller with a unique slug; the defaults give 100,000 in price
    /// and 10 in stock.
    /// </summary>
    private Task<Product> ListingAsync(int sellerId, decimal price = 100_000, int stock = 10) => app.WithDbAsync(async db =>
    {
        var p = new Product { SellerId = sellerId, Title = "کالای فروشنده", Slug = ShopApp.Unique("p"), Price = price, Stock = stock };
        db.Products.Add(p);
        await db.SaveChangesAsync();
        return p;
    });

    /// <summary>A buyer orders the product through the cart and the order is paid.</summary>
    private async Task<(ShopUser Buyer, Order Order, SellerOrder Part)> PaidOrderAsync(Product product, int quantity = 2)
    {
        var buyer = await app.AddUserAsync(name: "خریدار");
        var addressId = await app.WithDbAsync(async db =>
        {
            var a = new UserAddress
            {
                UserId = buyer.Id, Title = "خانه", FullName = "خریدار نمونه", Phone = buyer.Phone, Province = "تهران",
                City = "تهران", AddressLine = "خیابان یکم", PostalCode = "1234567890"
            };
            db.Addresses.Add(a);
            await db.SaveChangesAsync();
            return a.Id;
        });
        await using var scope = app.Scope();
        // The product goes into the buyer's cart first, because CreateFromCartAsync builds the
        // order from the cart contents.
        var added = await scope.ServiceProvider.GetRequiredService<CartService>().AddAsync(buyer.Id, product.Id, null, quantity);
        Assert.True(added.ok, added.error);
        var orders = scope.ServiceProvider.GetRequiredService<OrderService>();
        // Only the address is given; the other request fields are null.
        var (order, error) = await orders.CreateFromCartAsync(buyer.Id, new CreateOrderRequest(addressId, null, null, null, null));
        Assert.True(order is not null, error);
        Assert.True(await orders.MarkPaidAsync(order!.Id, PaymentGateway.Mellat, "ref-" + order.Id));
        // The product belongs to one seller, so the order must hold exactly one seller part.
        return (buyer, order, order.SellerOrders.Single());
    }

    /// <summary>
    /// Builds a registration with fixed owner and address fields; only the shop name and the
    /// optional IBAN vary, and the last argument, 50,000, is the minimum order amount checked after
    /// saving.
    /// </summary>
    private static SellerApplication Application(string shopName, string? iban = null) =>
        new(shopName, "مالک فروشگاه", "0012345678", "02112345678", "تهران", "تهران", "خیابان آزادی", "1234567890",
            iban, null, null, "فروشگاه آزمایشی", 50_000);

    [Fact]
    public async Task Registration_is_stored_pending_a_second_one_updates_it_and_auto_approve_approves_at_once()
    {
        var user = await app.AddUserAsync();
        await using (var call = app.Controller<SellerController>(user, "Register"))
        {
            var form = await Render(call, await call.Controller.Register(default));
            Assert.Contains("name=\"ShopName\"", form);
            Assert.Contains("name=\"license\"", form);

            // The first registration stores a pending seller, and the second one for the same user
            // must update that row with the new shop name and IBAN.
            Assert.Equal("Register", Action(await call.Controller.Register(Application("فروشگاه یک"), null, null, default)));
            Assert.Equal("Register", Action(await call.Controller.Register(Application("فروشگاه دو", "IR1"), null, null, default)));
            // A blank shop name is refused with an error and must not overwrite the stored
            // registration.
            Assert.Equal("Register", Action(await call.Controller.Register(Application(" "), null, null, default)));
            Assert.Equal("نام فروشگاه و نام مالک را وارد کنید.", call.Controller.TempData["Error"]);
        }

        var sellers = await app.WithDbAsync(db => db.Sellers.Where(s => s.UserId == user.Id).ToListAsync());
        // Exactly one row proves the second registration updated the first instead of adding
        // another.
        var seller = Assert.Single(sellers);
        Assert.Equal(SellerStatus.Pending, seller.Status);
        Assert.Equal("فروشگاه دو", seller.ShopName);
        Assert.Equal("IR1", seller.Iban);
        Assert.Equal(50_000m, seller.MinOrderAmount);

        await using (var call = app.Controller<SellerController>(user, "Register"))
        {
            // Opening Register again shows the pending-review state instead of a fresh form.
            Assert.Contains("در انتظار بررسی", await Render(call, await call.Controller.Register(default)));
            // The panel needs an approved seller.
            Assert.Equal("Register", Action(await call.Action("Index").Controller.Index(default)));
        }

        var other = await app.AddUserAsync();
        // With AutoApproveSellers on, a new registration is Approved at once and gets an
        // ApprovedUtc; the setting is restored afterwards.
        var status = await WithSettingAsync(SettingsService.Keys.AutoApproveSellers, "true", async () =>
        {
            await using var call = app.Controller<SellerController>(other, "Register");
            await call.Controller.Register(Application("فروشگاه خودکار"), null, null, default);
            return await app.WithDbAsync(db => db.Sellers.Where(s => s.UserId == other.Id).Select(s => new { s.Status, s.ApprovedUtc }).SingleAsync());
        });
        Assert.Equal(SellerStatus.Approved, status.Status);
        Assert.NotNull(status.ApprovedUtc);
    }

    [Fact]
    public async Task Approved_dashboard_shows_products_orders_pending_shipments_and_sales()
    {
        // Two listings and one paid order of the first give the expected counts: 2 products, 1
        // order, and 1 pending shipment, since the part is paid but not shipped.
        var (user, seller) = await ApprovedSellerAsync();
        var product = await ListingAsync(seller.Id);
        await ListingAsync(seller.Id);
        var (_, _, part) = await PaidOrderAsync(product);

        await using var call = app.Controller<SellerController>(user, "Index");
        var html = await Render(call, await call.Controller.Index(default));
        Assert.Equal(2, call.Controller.ViewBag.ProductCount);
        Assert.Equal(1, call.Controller.ViewBag.OrderCount);
        Assert.Equal(1, call.Controller.ViewBag.PendingShipments);
        // Total sales are the seller part's payout amount, not the buyer's total.
        Assert.Equal(part.PayoutAmount, call.Controller.ViewBag.TotalSales);
        Assert.Contains(seller.ShopName, html);
        // The view shows the amount in N0 format followed by the currency label.
        Assert.Contains(part.PayoutAmount.ToString("N0") + " تومان", html);
    }

    [Fact]
    public async Task Listing_from_a_catalog_item_keeps_the_sellers_price_and_stock_is_edited_and_deleted()
    {
        var (user, seller) = await ApprovedSellerAsync();
        // The catalog item carries a category, an image, a spec and a colour option, so copying
        // each of them into the listing can be checked.
        var catalog = await app.WithDbAsync(async db =>
        {
            var c = new CatalogProduct
            {
                Title = ShopApp.Unique("کالای مرجع"), Brand = "برند", SuggestedPrice = 90_000, MainImageUrl = "/img/c.png",
                Category = new Category { Name = ShopApp.Unique("دسته"), Slug = ShopApp.Unique("cat") },
                Images = [new CatalogProductImage { Url = "/img/c.png" }],
                Specs = [new CatalogProductSpec { Name = "وزن", Value = "۱ کیلو" }],
                Options = [new CatalogProductOption { Name = "رنگ", Value = "آبی" }]
            };
            db.CatalogProducts.Add(c);
            await db.SaveChangesAsync();
            return c;
        });

        await using (var call = app.Controller<SellerController>(user, "AddProduct"))
        {
            // Searching by the catalog title lists the item with a link that opens a new listing
            // from it.
            var list = await Render(call, await call.Controller.AddProduct(catalog.Title, null));
            Assert.Contains($"/Seller/EditProduct?catalogId={catalog.Id}", list);
            // EditProduct with id 0 and a catalog id opens a new-listing form prefilled from the
            // catalog item.
            var form = await Render(call, await call.Action("EditProduct").Controller.EditProduct(0, catalog.Id, default));
            Assert.Contains(catalog.Title, form);
            Assert.Contains("value=\"90000\"", form); // the catalog's suggested price as the default
        }

        // The posted title differs from the catalog's, but the save must keep the catalog title
        // and category. Variant arrays are parallel by index, and a variant id of 0 means a new
        // variant.
        var post = new ProductFormModel
        {
            CatalogProductId = catalog.Id, Title = "عنوان دیگر", Price = 120_000, Stock = 7, ShippingCost = 10_000, IsActive = true,
            VariantIds = [0], VariantNames = ["رنگ"], VariantValues = ["آبی"], VariantPriceDeltas = [5_000], VariantStocks = [4], VariantActive = [true]
        };
        await using (var call = app.Controller<SellerController>(user, "EditProduct"))
            Assert.Equal("Products", Action(await call.Controller.EditProduct(post, null, default)));

        var saved = await app.WithDbAsync(db => db.Products.Include(p => p.Images).Include(p => p.Specs).Include(p => p.Variants)
            .SingleAsync(p => p.SellerId == seller.Id));
        // Identity fields come from the catalog item, while price, stock and shipping cost are the
        // seller's own.
        Assert.Equal((catalog.Id, catalog.Title, catalog.CategoryId), (saved.CatalogProductId, saved.Title, saved.CategoryId));
        Assert.Equal((120_000m, 7, 10_000m), (saved.Price, saved.Stock, saved.ShippingCost));
        Assert.Equal("/img/c.png", Assert.Single(saved.Images).Url);
        Assert.Equal("وزن", Assert.Single(saved.Specs).Name);
        // The one variant is the catalog's blue option with the seller's stock of 4.
        Assert.Equal(("آبی", 4), (Assert.Single(saved.Variants).AttributeValue, saved.Variants[0].Stock));

        await using (var call = app.Controller<SellerController>(user, "AddProduct"))
        {
            // Once listed, the search marks the item as already in this seller's shop.
            Assert.Contains("در فروشگاه شما هست", await Render(call, await call.Controller.AddProduct(catalog.Title, null)));
            // A second listing of the same item opens the first one.
            var again = (RedirectToActionResult)await call.Controller.EditProduct(0, catalog.Id, default);
            Assert.Equal(saved.Id, again.RouteValues!["id"]);
            var edit = await Render(call, await call.Action("EditProduct").Controller.EditProduct(saved.Id, 0, default));
            Assert.Contains("value=\"120000\"", edit);
        }

        post.Id = saved.Id;
        post.Price = 150_000;
        post.Stock = 3;
        // Posting the saved variant's id makes the update edit that variant rather than add a
        // second one.
        post.VariantIds = [saved.Variants[0].Id];
        await using (var call = app.Controller<SellerController>(user, "EditProduct"))
        {
            Assert.Equal("Products", Action(await call.Controller.EditProduct(post, null, default)));
            // A variant outside the catalog's options is refused.
            post.VariantValues = ["سبز"];
            Assert.Equal("EditProduct", Action(await call.Controller.EditProduct(post, null, default)));
            Assert.Contains("سبز", (string)call.Controller.TempData["Error"]!);
        }
        var edited = await app.WithDbAsync(db => db.Products.SingleAsync(p => p.Id == saved.Id));
        // The first edit's price and stock were stored, and the refused post changed nothing.
        Assert.Equal((150_000m, 3), (edited.Price, edited.Stock));

        // Another seller cannot delete it; its owner can.
        var (stranger, _) = await ApprovedSellerAsync();
        // A delete request from another approved seller must leave the product in place.
        await using (var call = app.Controller<SellerController>(stranger, "DeleteProduct"))
            await call.Controller.DeleteProduct(saved.Id, default);
        Assert.True(await app.WithDbAsync(db => db.Products.AnyAsync(p => p.Id == saved.Id)));
        await using (var call = app.Controller<SellerController>(user, "Products"))
        {
            Assert.Contains(catalog.Title, await Render(call, await call.Controller.Products(default)));
            Assert.Equal("Products", Action(await call.Controller.DeleteProduct(saved.Id, default)));
        }
        Assert.False(await app.WithDbAsync(db => db.Products.AnyAsync(p => p.Id == saved.Id)));
    }

    [Fact]
    public async Task Catalog_only_mode_refuses_a_free_listing()
    {
        var (user, seller) = await ApprovedSellerAsync();
        // A listing with no catalog item, which only free mode accepts.
        var free = new ProductFormModel { Title = ShopApp.Unique("آزاد"), Price = 1_000, Stock = 1, IsActive = true };
        await WithSettingAsync(SettingsService.Keys.SellersCatalogOnly, "true", async () =>
        {
            await using var call = app.Controller<SellerController>(user, "EditProduct");
            // In catalog-only mode, both opening a blank editor and posting a free listing send
            // the seller back to AddProduct.
            Assert.Equal("AddProduct", Action(await call.Controller.EditProduct(0, 0, default)));
            Assert.Equal("AddProduct", Action(await call.Controller.EditProduct(free, null, default)));
            Assert.Equal("محصول را باید از فهرست کاتالوگ انتخاب کنید.", call.Controller.TempData["Error"]);
            return 0;
        });
        // Nothing was stored while the mode was on.
        Assert.False(await app.WithDbAsync(db => db.Products.AnyAsync(p => p.SellerId == seller.Id)));

        await WithSettingAsync(SettingsService.Keys.SellersCatalogOnly, "false", async () =>
        {
            await using var call = app.Controller<SellerController>(user, "EditProduct");
            // With the mode off, the blank editor shows a free title field and the description
            // editor's upload block, and the same post saves.
            var form = await Render(call, await call.Controller.EditProduct(0, 0, default));
            Assert.Contains("name=\"Title\"", form);
            Assert.Contains("<div class=\"editor-upload\" data-target=\"Description\">", form);
            Assert.Equal("Products", Action(await call.Controller.EditProduct(free, null, default)));
            return 0;
        });
        Assert.Equal(free.Title, await app.WithDbAsync(db => db.Products.Where(p => p.SellerId == seller.Id).Select(p => p.Title).SingleAsync()));
    }

    /// <summary>
    /// Wraps the bytes as an uploaded file named products.xlsx, the way the import action receives
    /// it.
    /// </summary>
    private static IFormFile Upload(byte[] bytes) => new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "products.xlsx");

    /// <summary>
    /// Serialises the workbook to bytes so an edited sheet can be uploaded again.
    /// </summary>
    private static byte[] Save(XLWorkbook workbook)
    {
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task Excel_export_sample_and_import_of_an_edited_export_give_the_right_products_and_a_bad_row_is_reported()
    {
        var (user, seller) = await ApprovedSellerAsync();
        var category = ShopApp.Unique("دسته");
        int productId;
        await using (var scope = app.Scope())
        {
            // The product is created through ProductAdminService with a new category and one
            // active variant, so the export has a category name and a variants cell to check.
            var input = new ProductInput
            {
                Title = ShopApp.Unique("کالای اکسل"), Price = 200_000, Stock = 5,
                CategoryId = await app.WithDbAsync(async db => { var c = new Category { Name = category, Slug = ShopApp.Unique("c") }; db.Categories.Add(c); await db.SaveChangesAsync(); return c.Id; }),
                Variants = [new ProductVariantInput(0, "رنگ", "قرمز", null, 0, 5, true)]
            };
            productId = (await scope.ServiceProvider.GetRequiredService<ProductAdminService>().SaveAsync(input, seller.Id)).Product!.Id;
        }
        // A listing of another seller, used to check that export and import keep to one seller's
        // products.
        var other = await ListingAsync((await ApprovedSellerAsync()).Seller.Id);

        await using var call = app.Controller<SellerController>(user, "Products");
        var export = (FileContentResult)await call.Controller.ExportExcel(default);
        using var workbook = new XLWorkbook(new MemoryStream(export.FileContents));
        var sheet = workbook.Worksheet("Products");
        // Row 2 holds the column keys and data starts at row 3. Mapping each key to its column
        // number keeps the test independent of column order.
        var keys = sheet.Row(2).CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
        Assert.Equal(productId, sheet.Cell(3, keys["Id"]).GetValue<int>());
        Assert.Equal(category, sheet.Cell(3, keys["Category"]).GetString());
        // The variants cell holds the variant's name and value, then the 0 and 5 from its input.
        Assert.Equal("رنگ=قرمز:0:5", sheet.Cell(3, keys["Variants"]).GetString());
        Assert.True(sheet.Cell(4, keys["Title"]).IsEmpty()); // only this seller's products

        // Row 3 edits the exported product, row 4 adds a new row with a negative price, and row 5
        // claims the other seller's product id.
        sheet.Cell(3, keys["Price"]).SetValue(250_000);
        sheet.Cell(3, keys["Stock"]).SetValue(9);
        sheet.Cell(4, keys["Title"]).SetValue("ردیف بد");
        sheet.Cell(4, keys["Price"]).SetValue(-5);
        sheet.Cell(5, keys["Id"]).SetValue(other.Id);
        sheet.Cell(5, keys["Title"]).SetValue("کالای دیگری");
        Assert.Equal("Products", Action(await call.Controller.ImportExcel(Upload(Save(workbook)), default)));
        // Only row 3 counts, as one update and no new product; the two bad rows are reported by
        // their sheet row numbers in the error text.
        Assert.StartsWith("0 محصول جدید، 1 محصول به‌روزرسانی", (string)call.Controller.TempData["Success"]!);
        var errors = (string)call.Controller.TempData["Error"]!;
        Assert.Contains("ردیف 4: قیمت نمی‌تواند منفی باشد.", errors);
        Assert.Contains("ردیف 5: این محصول متعلق به فروشندهٔ دیگری است.", errors);

        var after = await app.WithDbAsync(db => db.Products.Include(p => p.Variants).Where(p => p.SellerId == seller.Id).ToListAsync());
        // A single product for this seller shows the bad row created nothing.
        var edited = Assert.Single(after);
        Assert.Equal((250_000m, 9, "قرمز"), (edited.Price, edited.Stock, Assert.Single(edited.Variants, v => v.IsActive).AttributeValue));
        // The other seller's product keeps its original title.
        Assert.Equal("کالای فروشنده", await app.WithDbAsync(db => db.Products.Where(p => p.Id == other.Id).Select(p => p.Title).SingleAsync()));

        // The sample file, with its slugs made unique to this test, creates its two products for this seller.
        var sample = (FileContentResult)call.Controller.SampleExcel();
        using var sampleBook = new XLWorkbook(new MemoryStream(sample.FileContents));
        var suffix = ShopApp.Unique("");
        // Appends a test-unique suffix to every cell starting with "sample-" on every sheet, so
        // the sample's slugs do not clash with earlier runs on the shared database.
        foreach (var cell in sampleBook.Worksheets.SelectMany(w => w.CellsUsed()).Where(c => c.GetString().StartsWith("sample-")))
            cell.SetValue(cell.GetString() + suffix);
        await call.Controller.ImportExcel(Upload(Save(sampleBook)), default);
        // The sample yields two new products and three variants in total.
        Assert.Equal("2 محصول جدید، 0 محصول به‌روزرسانی و 3 تنوع ثبت شد.", call.Controller.TempData["Success"]);
        var created = await app.WithDbAsync(db => db.Products.Include(p => p.Category).Include(p => p.Variants)
            .Where(p => p.SellerId == seller.Id && p.Id != productId).OrderBy(p => p.Id).ToListAsync());
        Assert.Equal(["گوشی موبایل نمونه", "هدفون بی\u200cسیم نمونه"], created.Select(p => p.Title));
        // The first sample product's price, stock and category name come from the sample sheet,
        // and the category is resolved by name.
        Assert.Equal((18_500_000m, 25, "کالای دیجیتال"), (created[0].Price, created[0].Stock, created[0].Category!.Name));
        Assert.Equal(["مشکی", "آبی"], created[0].Variants.Where(v => v.IsActive).OrderBy(v => v.SortOrder).Select(v => v.AttributeValue));
    }

    [Fact]
    public async Task A_paid_orders_part_is_listed_and_its_tracking_code_ships_it_and_queues_the_buyer_sms()
    {
        var (user, seller) = await ApprovedSellerAsync();
        var product = await ListingAsync(seller.Id, price: 80_000);
        var (buyer, order, part) = await PaidOrderAsync(product);
        var code = ShopApp.Unique("TRK");

        await using (var call = app.Controller<SellerController>(user, "Orders"))
        {
            // The orders page lists the part with its order number, product title, and a
            // tracking-code form posting the part id.
            var html = await Render(call, await call.Controller.Orders(default));
            Assert.Contains(order.OrderNumber, html);
            Assert.Contains("کالای فروشنده", html);
            Assert.Contains("name=\"trackingCode\"", html);
            Assert.Contains($"value=\"{part.Id}\"", html);
        }

        // Another seller cannot ship it.
        var (stranger, _) = await ApprovedSellerAsync();
        await using (var call = app.Controller<SellerController>(stranger, "SetTracking"))
        {
            // Another seller's tracking request is refused with an ownership error.
            await call.Controller.SetTracking(part.Id, "X", null, default);
            Assert.Equal("این سفارش متعلق به شما نیست.", call.Controller.TempData["Error"]);
        }

        await using (var call = app.Controller<SellerController>(user, "SetTracking"))
        {
            // The code is padded with spaces, yet the stored code equals the bare one, so
            // SetTracking must trim it; the carrier is stored as given.
            Assert.Equal("Orders", Action(await call.Controller.SetTracking(part.Id, " " + code + " ", "پست", default)));
            Assert.NotNull(call.Controller.TempData["Success"]);
        }
        var shipped = await app.WithDbAsync(db => db.SellerOrders.Include(s => s.Order).SingleAsync(s => s.Id == part.Id));
        Assert.Equal((SellerOrderStatus.Shipped, code, "پست"), (shipped.Status, shipped.TrackingCode, shipped.ShippingCarrier));
        // The order has only this one part, so shipping it also moves the whole order to Shipped.
        Assert.Equal(OrderStatus.Shipped, shipped.Order.Status);

        // The buyer's SMS goes through the outbox, so this polls for up to 15 seconds for a
        // message to the buyer's phone containing the code.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!SyberexStore.Sent.Any(s => s.Phone == buyer.Phone && s.Text?.Contains(code) == true) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.Contains(SyberexStore.Sent, s => s.Phone == buyer.Phone && s.Text?.Contains(code) == true);

        // An ordered listing is only deactivated.
        await using (var call = app.Controller<SellerController>(user, "DeleteProduct"))
            await call.Controller.DeleteProduct(product.Id, default);
        // The product stays in the database, but IsActive is now false.
        Assert.False(await app.WithDbAsync(db => db.Products.Where(p => p.Id == product.Id).Select(p => p.IsActive).SingleAsync()));
    }

    [Fact]
    public async Task Finance_shows_delivered_income_and_a_settlement_request_lowers_the_balance_and_its_cancel_restores_it()
    {
        var (user, seller) = await ApprovedSellerAsync();
        // Confirming receipt of the delivered part is what credits its payout to the seller's
        // balance.
        var (buyer, order, part) = await PaidOrderAsync(await ListingAsync(seller.Id, price: 100_000), quantity: 3);
        await using (var scope = app.Scope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<OrderService>().ConfirmReceiptAsync(buyer.Id, part.Id)).Ok);
        Task<decimal> Balance() => app.WithDbAsync(db => db.Sellers.Where(s => s.Id == seller.Id).Select(s => s.Balance).SingleAsync());
        Assert.Equal(part.PayoutAmount, await Balance());
        Assert.True(part.PayoutAmount > 0 && part.PayoutAmount < part.TotalAmount); // after the commission

        await using (var call = app.Controller<SellerController>(user, "Finance"))
        {
            var result = await call.Controller.Finance(null, null);
            var model = (SellerFinanceViewModel)((ViewResult)result).Model!;
            var summary = model.Summary;
            // After receipt, sales are the part total, payout and balance equal the payout, and
            // nothing is left uncredited.
            Assert.Equal((1, part.TotalAmount, part.PayoutAmount, part.PayoutAmount, 0m),
                (summary.OrderCount, summary.SalesAmount, summary.PayoutAmount, summary.Balance, summary.UncreditedAmount));
            var html = await Render(call, result);
            Assert.Contains(order.OrderNumber, html);
            Assert.Contains(part.PayoutAmount.ToString("N0") + " تومان", html);
            Assert.Contains("/Seller/RequestSettlement", html);
        }

        await using (var call = app.Controller<SellerController>(user, "RequestSettlement"))
        {
            // Asking for one more than the balance is refused with an error.
            await call.Controller.RequestSettlement(part.PayoutAmount + 1, null, default);
            Assert.Equal("مبلغ درخواستی از موجودی قابل تسویه بیشتر است.", call.Controller.TempData["Error"]);
            Assert.Equal("Finance", Action(await call.Controller.RequestSettlement(50_000, "تسویه", default)));
        }
        // A valid request lowers the balance at once by the 50,000 asked for.
        Assert.Equal(part.PayoutAmount - 50_000, await Balance());
        var settlement = await app.WithDbAsync(db => db.SellerSettlements.SingleAsync(s => s.SellerId == seller.Id));
        // The settlement is Requested and copies the seller's IBAN at request time.
        Assert.Equal((SettlementStatus.Requested, seller.Iban), (settlement.Status, settlement.Iban));

        await using (var call = app.Controller<SellerController>(user, "Finance"))
            Assert.Contains("/Seller/CancelSettlement", await Render(call, await call.Controller.Finance(null, null)));

        var (stranger, _) = await ApprovedSellerAsync();
        // Another seller's cancel must leave the settlement and the balance untouched.
        await using (var call = app.Controller<SellerController>(stranger, "CancelSettlement"))
            await call.Controller.CancelSettlement(settlement.Id, default);
        Assert.Equal(part.PayoutAmount - 50_000, await Balance());

        await using (var call = app.Controller<SellerController>(user, "CancelSettlement"))
        {
            await call.Controller.CancelSettlement(settlement.Id, default);
            Assert.NotNull(call.Controller.TempData["Success"]);
        }
        // The owner's cancel returns the 50,000 to the balance and marks the settlement Cancelled.
        Assert.Equal(part.PayoutAmount, await Balance());
        Assert.Equal(SettlementStatus.Cancelled, await app.WithDbAsync(db => db.SellerSettlements.Where(s => s.Id == settlement.Id).Select(s => s.Status).SingleAsync()));
    }
}
