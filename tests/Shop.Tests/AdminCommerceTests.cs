/*
 * Exercises the admin controller's commerce actions against the shared app and database: seller
 * review and commission, income and settlements, catalog items, products and their Excel round
 * trip, orders, the payments log and licences. Helpers create sellers, products and a paid order
 * directly through WithDbAsync, with unique phones, slugs and numbers so tests sharing the
 * database stay apart. Each test calls actions on a ControllerCall for a new admin. It then checks
 * the rendered HTML, the TempData flash messages the actions leave, and rows read back without
 * tracking. The last test builds its own licence-server services, so the shared app's options stay
 * unchanged.
 */
using System.Net;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Options;
using WebApplication6.Shop.Services;
using MsOptions = Microsoft.Extensions.Options.Options;

namespace Shop.Tests;

/// <summary>The admin panel's commerce pages: sellers, finance, catalog, products, orders, payments, licence.</summary>
[Collection(ShopCollection.Name)]
public class AdminCommerceTests(ShopApp app)
{
    /// <summary>
    /// Every call creates a new admin user, so each block within a test acts as a different admin.
    /// </summary>
    private async Task<ControllerCall<AdminController>> AdminAsync(string action) =>
        app.Controller<AdminController>(await app.AddUserAsync(isAdmin: true), action);

    /// <summary>
    /// The seller gets a new user of its own and a fixed IBAN. Its balance is set directly so
    /// settlement checks start from a known amount.
    /// </summary>
    private Task<Seller> AddSellerAsync(SellerStatus status = SellerStatus.Approved, decimal balance = 0) => app.WithDbAsync(async db =>
    {
        var seller = new Seller
        {
            User = new ShopUser { Phone = ShopApp.NewPhone() }, ShopName = ShopApp.Unique("shop"), OwnerName = "مالک",
            Address = "تهران", Status = status, Balance = balance, Iban = "IR000000000000000000000001",
        };
        db.Sellers.Add(seller);
        await db.SaveChangesAsync();
        return seller;
    });

    /// <summary>
    /// AsNoTracking reads the row as it is stored now, so changes the actions saved through their
    /// own contexts are seen.
    /// </summary>
    private Task<Seller> Reload(Seller seller) => app.WithDbAsync(db => db.Sellers.AsNoTracking().SingleAsync(s => s.Id == seller.Id));

    /// <summary>
    /// Products cost 100,000 each, so the paid order below totals 200,000. A null sellerId gives a
    /// product with no seller.
    /// </summary>
    private Task<Product> AddProductAsync(int? sellerId, int stock = 10) => app.WithDbAsync(async db =>
    {
        var slug = ShopApp.Unique("p");
        var product = new Product { SellerId = sellerId, Title = "کالا " + slug, Slug = slug, Price = 100_000, Stock = stock };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product;
    });

    /// <summary>A paid order of two units of the product, all of it from the product's seller.</summary>
    private Task<Order> AddPaidOrderAsync(Product product) => app.WithDbAsync(async db =>
    {
        // Nothing here lowers the product's stock. In the orders test, stock 5 plus the 2 units
        // returned on cancelling therefore gives 7.
        var user = new ShopUser { Phone = ShopApp.NewPhone(), DisplayName = "خریدار" };
        var order = new Order
        {
            OrderNumber = ShopApp.Unique("ord"), User = user, Status = OrderStatus.Paid, SubTotal = 200_000, TotalAmount = 200_000,
            ReceiverName = "گیرنده", ReceiverPhone = user.Phone, PaidUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow.AddHours(1),
        };
        // The seller part keeps 20,000 of the 200,000 as commission and 180,000 as payout, the
        // figure the finance page is later checked for.
        var sellerOrder = new SellerOrder
        {
            Order = order, SellerId = product.SellerId, SellerName = "فروشنده", Status = SellerOrderStatus.Paid,
            SubTotal = 200_000, TotalAmount = 200_000, CommissionAmount = 20_000, PayoutAmount = 180_000,
        };
        var item = new OrderItem
        {
            Order = order, SellerOrder = sellerOrder, ProductId = product.Id, Title = product.Title,
            UnitPrice = 100_000, Quantity = 2, TotalPrice = 200_000,
        };
        // The single item is linked to both the order and its seller part, so both Items
        // collections hold it when SaveChanges writes the whole graph at once.
        order.Items.Add(item);
        sellerOrder.Items.Add(item);
        order.SellerOrders.Add(sellerOrder);
        db.Orders.Add(order);
        await db.SaveChangesAsync();
        return order;
    });

    /// <summary>
    /// Decoding lets the Persian texts and quoted attribute values be matched as written.
    /// </summary>
    private static async Task<string> Render(ControllerCall<AdminController> call, IActionResult result) =>
        WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>
    /// Returns the message an action left in TempData under Error or Success. It gives null when
    /// there is none or when the value is not a string.
    /// </summary>
    private static string? Flash(ControllerCall<AdminController> call, string key) => call.Controller.TempData[key] as string;

    [Fact]
    public async Task A_seller_is_approved_suspended_and_given_a_commission()
    {
        var seller = await AddSellerAsync(SellerStatus.Pending);
        await using (var call = await AdminAsync("Sellers"))
        {
            // The Pending filter lists the new seller together with the review form and the
            // commission field.
            var html = await Render(call, await call.Controller.Sellers(SellerStatus.Pending, default));
            Assert.Contains(seller.ShopName, html);
            Assert.Contains("action=\"/Admin/ReviewSeller\"", html);
            Assert.Contains("name=\"commissionPercent\"", html);

            // Approving sets ApprovedUtc as well as the status. Each check reloads the seller
            // because the actions save through their own context.
            await call.Controller.ReviewSeller(seller.Id, SellerStatus.Approved, null, default);
            Assert.Equal(SellerStatus.Approved, (await Reload(seller)).Status);
            Assert.NotNull((await Reload(seller)).ApprovedUtc);
            await call.Controller.ReviewSeller(seller.Id, SellerStatus.Suspended, null, default);
            // Suspending and then setting 7.5 percent are saved separately, and both show in the
            // same reload.
            await call.Controller.SetSellerCommission(seller.Id, 7.5m, default);
            var saved = await Reload(seller);
            Assert.Equal((SellerStatus.Suspended, 7.5m), (saved.Status, saved.CommissionPercent));

            // An empty field clears the commission back to the site default.
            await call.Controller.SetSellerCommission(seller.Id, null, default);
            Assert.Null((await Reload(seller)).CommissionPercent);
        }

        // A second admin call confirms the suspended seller now appears under the Suspended
        // filter.
        await using (var call = await AdminAsync("Sellers"))
            Assert.Contains(seller.ShopName, await Render(call, await call.Controller.Sellers(SellerStatus.Suspended, default)));
    }

    [Fact]
    public async Task Seller_finance_income_and_settlements_are_listed_and_a_settlement_is_requested_settled_and_rejected()
    {
        // The seller starts with a balance of 500,000 and one paid order paying out 180,000.
        var seller = await AddSellerAsync(balance: 500_000);
        var order = await AddPaidOrderAsync(await AddProductAsync(seller.Id));

        await using (var call = await AdminAsync("SellerIncome"))
        {
            // With no date range, the income page lists the seller and has the from field and the
            // data-jalali marker.
            var html = await Render(call, await call.Controller.SellerIncome(null, null, false, default));
            Assert.Contains(seller.ShopName, html);
            Assert.Contains("name=\"from\"", html);
            Assert.Contains("data-jalali", html);
        }

        await using (var call = await AdminAsync("SellerFinance"))
        {
            // The finance page shows the order and its payout with thousands separators in the
            // current culture. An unknown seller id gives 404.
            var html = await Render(call, await call.Controller.SellerFinance(seller.Id, null, null, 1, default));
            Assert.Contains(order.OrderNumber, html);
            Assert.Contains(180_000m.ToString("N0"), html);
            Assert.Contains("action=\"/Admin/RequestSettlement\"", html);
            Assert.IsType<NotFoundResult>(await call.Controller.SellerFinance(int.MaxValue, null, null, 1, default));
        }

        await using (var call = await AdminAsync("Settlements"))
        {
            // Over the balance is refused; within it the amount leaves the balance at once.
            await call.Controller.RequestSettlement(seller.Id, 600_000, null, null, default);
            Assert.NotNull(Flash(call, "Error"));
            // Requests of 200,000 and 100,000 each take their amount off the balance at once:
            // 500,000 minus 300,000 leaves 200,000.
            await call.Controller.RequestSettlement(seller.Id, 200_000, "واریز اول", null, default);
            await call.Controller.RequestSettlement(seller.Id, 100_000, null, null, default);
            Assert.Equal(200_000m, (await Reload(seller)).Balance);
            // The requests are read back oldest first, so ids[0] is the 200,000 one and ids[1] the
            // 100,000 one.
            var ids = await app.WithDbAsync(db => db.SellerSettlements.Where(s => s.SellerId == seller.Id).OrderBy(s => s.Id).Select(s => (long)s.Id).ToListAsync());
            Assert.Equal(2, ids.Count);

            var html = await Render(call, await call.Controller.Settlements(SettlementStatus.Requested, seller.Id, false, 1, default));
            Assert.Contains("واریز اول", html);
            Assert.Contains("action=\"/Admin/SettleSettlement\"", html);
            Assert.Contains("name=\"bankTrackingCode\"", html);
            Assert.Contains("action=\"/Admin/RejectSettlement\"", html);

            // Settling needs the bank tracking code.
            await call.Controller.SettleSettlement(ids[0], " ", DateTime.Today, null, null, default);
            Assert.NotNull(Flash(call, "Error"));
            // Given a code, the first request is settled with today's date. Rejecting the second
            // request returns its 100,000 to the balance.
            await call.Controller.SettleSettlement(ids[0], "TRK-778899", DateTime.Today, null, null, default);
            await call.Controller.RejectSettlement(ids[1], "شبا نادرست", null, default);
            // A request already closed can't be rejected (and credited) again.
            await call.Controller.RejectSettlement(ids[0], "دوباره", null, default);
            Assert.NotNull(Flash(call, "Error"));

            var rows = await app.WithDbAsync(db => db.SellerSettlements.Where(s => s.SellerId == seller.Id).OrderBy(s => s.Id).ToListAsync());
            Assert.Equal((SettlementStatus.Settled, "TRK-778899", DateTime.Today), (rows[0].Status, rows[0].BankTrackingCode, rows[0].SettledDate));
            Assert.Equal((SettlementStatus.Rejected, "شبا نادرست"), (rows[1].Status, rows[1].AdminNote));
            // 200,000 plus the rejected 100,000 gives 300,000. The refused second rejection of the
            // settled request adds nothing.
            Assert.Equal(300_000m, (await Reload(seller)).Balance);
        }

        await using (var call = await AdminAsync("Settlements"))
        {
            // With no status filter and the third argument true, both the settled and the rejected
            // request are listed.
            var html = await Render(call, await call.Controller.Settlements(null, seller.Id, true, 1, default));
            Assert.Contains("TRK-778899", html);
            Assert.Contains("شبا نادرست", html);
        }
    }

    [Fact]
    public async Task Catalog_items_are_edited_deactivated_and_deleted()
    {
        // The title mixes Persian with Latin letters, so lowercasing actually changes it and the
        // search below really tests letter case.
        var title = ShopApp.Unique("مرجع Ref");
        await using var call = await AdminAsync("EditCatalogProduct");
        // A model without an Id creates the item, whose id is then found by its unique title.
        await call.Controller.EditCatalogProduct(new CatalogProductFormModel
        {
            Title = title, SuggestedPrice = 50_000, IsActive = true, SpecNames = ["جنس"], SpecValues = ["چوب"],
        }, null, default);
        var id = await app.WithDbAsync(db => db.CatalogProducts.Where(c => c.Title == title).Select(c => c.Id).SingleAsync());

        var html = await Render(call, await call.Controller.EditCatalogProduct(id, default));
        Assert.Contains($"value=\"{title}\"", html);
        Assert.Contains("value=\"چوب\"", html);
        // Saving with the Id set renames the same item in place, and the search has to find the
        // new title.
        await call.Controller.EditCatalogProduct(new CatalogProductFormModel { Id = id, Title = title + " ۲", IsActive = true }, null, default);

        // The search ignores letter case.
        html = await Render(call.Action("Catalog"), await call.Controller.Catalog(title.ToLowerInvariant(), null, 1, default));
        Assert.Contains(title + " ۲", html);
        Assert.Contains("action=\"/Admin/SetCatalogActive\"", html);

        // Once deactivated, the item no longer shows an edit link in the catalog search.
        await call.Controller.SetCatalogActive(id, false, null, default);
        Assert.DoesNotContain($"href=\"/Admin/EditCatalogProduct/{id}\"", await Render(call, await call.Controller.Catalog(title, null, 1, default)));

        // An item with a seller listing is not deleted; without one it is.
        var listing = await AddProductAsync(null);
        // ExecuteUpdateAsync links the listing to the item in the database without loading the
        // product, and the later ExecuteDeleteAsync removes it the same way.
        await app.WithDbAsync(db => db.Products.Where(p => p.Id == listing.Id).ExecuteUpdateAsync(s => s.SetProperty(p => p.CatalogProductId, id)));
        await call.Controller.DeleteCatalogProduct(id, default);
        Assert.NotNull(Flash(call, "Error"));
        await app.WithDbAsync(db => db.Products.Where(p => p.Id == listing.Id).ExecuteDeleteAsync());
        await call.Controller.DeleteCatalogProduct(id, default);
        Assert.False(await app.WithDbAsync(db => db.CatalogProducts.AnyAsync(c => c.Id == id)));
    }

    [Fact]
    public async Task Products_are_edited_inline_promoted_edited_and_deleted()
    {
        var seller = await AddSellerAsync();
        var product = await AddProductAsync(seller.Id);
        await using var call = await AdminAsync("Products");
        // Searching by slug finds the product and shows the inline-edit and promote forms.
        var html = await Render(call, await call.Controller.Products(product.Slug, 1, default));
        Assert.Contains(product.Title, html);
        Assert.Contains("action=\"/Admin/SetProductInline\"", html);
        Assert.Contains("action=\"/Admin/PromoteToCatalog\"", html);

        // A stock of -3 is saved as 0, and the same call switches the product off.
        await call.Controller.SetProductInline(product.Id, -3, false, null, default);
        var saved = await app.WithDbAsync(db => db.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id));
        Assert.Equal((0, false), (saved.Stock, saved.IsActive));

        // A full edit restores price, stock and activity and stores one variant built from the
        // parallel name, value and stock lists.
        await call.Controller.EditProduct(new ProductFormModel
        {
            Id = product.Id, SellerId = seller.Id, Title = product.Title, Price = 123_000, Stock = 4, IsActive = true,
            VariantNames = ["رنگ"], VariantValues = ["قرمز"], VariantStocks = [2],
        }, null, default);
        Assert.Equal("محصول ذخیره شد.", Flash(call, "Success"));
        saved = await app.WithDbAsync(db => db.Products.AsNoTracking().Include(p => p.Variants).SingleAsync(p => p.Id == product.Id));
        Assert.Equal((123_000m, 4, true), (saved.Price, saved.Stock, saved.IsActive));
        Assert.Equal("قرمز", Assert.Single(saved.Variants).AttributeValue);

        // A new row listed before the stored one, which is renamed away from the new row's value, is a variant of its own.
        var stored = saved.Variants.Single().Id;
        // VariantIds lines up with the other lists: 0 marks a new row, and stored keeps the
        // existing variant, now renamed to the second value. Sort order follows list order, so the
        // new row comes first and the stored id sits at index 1.
        await call.Controller.EditProduct(new ProductFormModel
        {
            Id = product.Id, SellerId = seller.Id, Title = product.Title, Price = 123_000, Stock = 4, IsActive = true,
            VariantIds = [0, stored], VariantNames = ["رنگ", "رنگ"], VariantValues = ["قرمز", "آبی"], VariantStocks = [1, 2],
        }, null, default);
        var variants = await app.WithDbAsync(db => db.ProductVariants.AsNoTracking().Where(v => v.ProductId == product.Id).OrderBy(v => v.SortOrder).ToListAsync());
        Assert.Equal([("قرمز", 1, true), ("آبی", 2, true)], variants.Select(v => (v.AttributeValue, v.Stock, v.IsActive)));
        Assert.Equal(stored, variants[1].Id);

        // Promoted, the product's own data becomes a catalog item it links to; its variants become options.
        await call.Controller.PromoteToCatalog(product.Id, null, default);
        // The product's CatalogProductId is read back to find the item the promotion created. The
        // item's options keep the variants' order.
        var catalogId = (await app.WithDbAsync(db => db.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id))).CatalogProductId;
        var catalog = await app.WithDbAsync(db => db.CatalogProducts.AsNoTracking().Include(c => c.Options).SingleAsync(c => c.Id == catalogId));
        Assert.Equal(product.Title, catalog.Title);
        Assert.Equal(["قرمز", "آبی"], catalog.Options.OrderBy(o => o.SortOrder).Select(o => o.Value));

        // The product edit page shows the product's values and links to its new catalog item.
        html = await Render(call.Action("EditProduct"), await call.Controller.EditProduct(product.Id, 0, default));
        Assert.Contains($"value=\"{product.Title}\"", html);
        Assert.Contains("value=\"قرمز\"", html);
        Assert.Contains($"href=\"/Admin/EditCatalogProduct/{catalogId}\"", html);

        // The delete removes the product row, checked by its id.
        await call.Controller.DeleteProduct(product.Id, default);
        Assert.False(await app.WithDbAsync(db => db.Products.AnyAsync(p => p.Id == product.Id)));
    }

    [Fact]
    public async Task Products_are_exported_sampled_and_imported_as_excel()
    {
        var product = await AddProductAsync(null);
        await using var call = await AdminAsync("Products");
        // The export is opened with ClosedXML, and some used cell of its first sheet must hold the
        // product's title.
        var export = Assert.IsType<FileContentResult>(await call.Controller.ExportProducts(default));
        using (var book = new XLWorkbook(new MemoryStream(export.FileContents)))
            Assert.Contains(book.Worksheets.First().CellsUsed(), c => c.GetString() == product.Title);

        // The sample, with slugs of this test's own, goes back in as two new products with variants.
        var sample = Assert.IsType<FileContentResult>(call.Controller.SampleProducts());
        // Every cell starting with sample- gets a unique prefix, so the sample's slugs cannot
        // clash with products left by earlier runs.
        var prefix = ShopApp.Unique("xl");
        using var workbook = new XLWorkbook(new MemoryStream(sample.FileContents));
        foreach (var cell in workbook.Worksheets.SelectMany(s => s.CellsUsed()).Where(c => c.GetString().StartsWith("sample-")))
            cell.SetValue(prefix + cell.GetString());
        var file = new MemoryStream();
        workbook.SaveAs(file);
        // SaveAs leaves the stream at its end. Rewinding it lets the upload be read from the
        // start.
        file.Position = 0;

        // The form file wraps the whole stream under the field name file, and a missing Error
        // flash means the import went through.
        await call.Controller.ImportProducts(new FormFile(file, 0, file.Length, "file", "products.xlsx"), default);
        Assert.Null(Flash(call, "Error"));
        var imported = await app.WithDbAsync(db => db.Products.AsNoTracking().Include(p => p.Variants)
            .Where(p => p.Slug.StartsWith(prefix)).OrderBy(p => p.Slug).ToListAsync());
        // Ordered by slug, the headphone comes before the phone once both carry the same prefix.
        Assert.Equal([prefix + "sample-headphone", prefix + "sample-phone"], imported.Select(p => p.Slug));
        // The Variants sheet's two rows replace the three of the phone's cell; the third is kept inactive.
        Assert.Equal(["آبی", "مشکی"], imported.Single(p => p.Slug == prefix + "sample-phone").Variants.Where(v => v.IsActive).Select(v => v.AttributeValue).Order());

        // No file is refused before any workbook is read.
        await call.Controller.ImportProducts(null, default);
        Assert.Equal("فایل اکسل را انتخاب کنید.", Flash(call, "Error"));
    }

    [Fact]
    public async Task Orders_are_listed_by_status_shown_invoiced_and_cancelled()
    {
        // Stock 5, with an order of 2 units that did not lower it, means cancelling should bring
        // the stock to 7.
        var product = await AddProductAsync(null, stock: 5);
        var order = await AddPaidOrderAsync(product);
        await using var call = await AdminAsync("Orders");
        // Before cancelling, the order appears only under its own Paid status filter.
        Assert.Contains(order.OrderNumber, await Render(call, await call.Controller.Orders(OrderStatus.Paid, 1, default)));
        Assert.DoesNotContain(order.OrderNumber, await Render(call, await call.Controller.Orders(OrderStatus.Cancelled, 1, default)));

        var html = await Render(call.Action("OrderDetails"), await call.Controller.OrderDetails(order.Id, default));
        Assert.Contains(product.Title, html);
        Assert.Contains("action=\"/Admin/CancelOrder\"", html);
        Assert.Contains($"href=\"/Admin/OrderInvoice/{order.Id}\"", html);

        // The invoice page renders with the order number on it.
        var invoice = await Render(call.Action("OrderInvoice"), await call.Controller.OrderInvoice(order.Id, false, default));
        Assert.Contains(order.OrderNumber, invoice);

        // Cancelling a paid order puts its units back in stock.
        await call.Controller.CancelOrder(order.Id, null, default);
        Assert.Equal(OrderStatus.Cancelled, await app.WithDbAsync(db => db.Orders.Where(o => o.Id == order.Id).Select(o => o.Status).SingleAsync()));
        Assert.Equal(7, await app.WithDbAsync(db => db.Products.Where(p => p.Id == product.Id).Select(p => p.Stock).SingleAsync()));
        // A second cancel is refused with a flash message. The order then appears under the
        // Cancelled filter.
        await call.Controller.CancelOrder(order.Id, null, default);
        Assert.Equal("این سفارش قابل لغو نیست.", Flash(call, "Error"));
        Assert.Contains(order.OrderNumber, await Render(call.Action("Orders"), await call.Controller.Orders(OrderStatus.Cancelled, 1, default)));
    }

    [Fact]
    public async Task The_payments_log_is_filtered()
    {
        var order = await AddPaidOrderAsync(await AddProductAsync(null));
        await app.WithDbAsync(async db =>
        {
            // Two attempts for the same order are added: a successful one with a reference and a
            // failed one with a message. Random tracking numbers give each run rows of its own.
            db.PaymentTransactions.AddRange(
                new PaymentTransaction { OrderId = order.Id, Gateway = PaymentGateway.Mellat, Amount = 200_000, TrackingNumber = Random.Shared.NextInt64(1, long.MaxValue), IsSuccessful = true, RefId = "REF-OK" },
                new PaymentTransaction { OrderId = order.Id, Gateway = PaymentGateway.Saman, Amount = 200_000, TrackingNumber = Random.Shared.NextInt64(1, long.MaxValue), Message = "لغو توسط کاربر" });
            return await db.SaveChangesAsync();
        });
        await using var call = await AdminAsync("Payments");
        // Searching by order number with the Failed filter shows only the failed attempt, and the
        // page still shows the order number.
        var html = await Render(call, await call.Controller.Payments(order.OrderNumber, PaymentLogStatusFilter.Failed, null, 1, default));
        Assert.Contains("لغو توسط کاربر", html);
        Assert.DoesNotContain("REF-OK", html);
        Assert.Contains(order.OrderNumber, html);
        // All statuses narrowed to one gateway leave only the successful attempt.
        html = await Render(call, await call.Controller.Payments(order.OrderNumber, PaymentLogStatusFilter.All, PaymentGateway.Mellat, 1, default));
        Assert.Contains("REF-OK", html);
        Assert.DoesNotContain("لغو توسط کاربر", html);
    }

    [Fact]
    public async Task The_licence_page_shows_the_state_and_refuses_a_bad_key()
    {
        // The shared app runs as a plain shop on localhost with no key stored. The page therefore
        // offers activation but not issuing.
        await using var call = await AdminAsync("License");
        var html = await Render(call, await call.Controller.License(default));
        Assert.Contains("<b dir=\"ltr\">localhost</b>", html);
        Assert.Contains("کلید لایسنس ثبت نشده است.", html);
        Assert.Contains("action=\"/Admin/ActivateLicense\"", html);
        Assert.DoesNotContain("action=\"/Admin/IssueLicense\"", html);

        // A malformed key is refused with an error flash, and nothing is written to the
        // License:Key setting.
        await call.Controller.ActivateLicense("ALO1.bad.key", default);
        Assert.NotNull(Flash(call, "Error"));
        Assert.Null(await call.Get<SettingsService>().GetAsync("License:Key"));
    }

    [Fact]
    public async Task On_a_licence_server_keys_are_issued_listed_and_revoked_and_plans_saved()
    {
        // Services of the test's own with licence-server options; the shared app stays a shop.
        await using var call = await AdminAsync("License");
        // The signing key goes to a temp file with a unique name, which is deleted at the end.
        var options = MsOptions.Create(new LicenseOptions
        {
            IsLicenseServer = true,
            SigningKeyPath = Path.Combine(Path.GetTempPath(), "shop-tests-admin-" + Guid.NewGuid().ToString("N") + ".key"),
        });
        // ActivatorUtilities uses the explicit arguments first and takes the rest from the call's
        // services. The key factory, licence service and sales service all see the server options,
        // while the shared registrations stay untouched.
        var keys = ActivatorUtilities.CreateInstance<LicenseKeyFactory>(call.Services, options);
        var license = ActivatorUtilities.CreateInstance<LicenseService>(call.Services, keys, options);
        var sales = ActivatorUtilities.CreateInstance<LicenseSalesService>(call.Services, keys);
        var admin = ActivatorUtilities.CreateInstance<AdminController>(call.Services, keys, license, sales);
        // The hand-built controller borrows the call's context, TempData and URL helper, so its
        // flashes, redirects and rendering work as the call's own controller would.
        admin.ControllerContext = call.Controller.ControllerContext;
        admin.TempData = call.Controller.TempData;
        admin.Url = call.Controller.Url;

        var domain = ShopApp.Unique("client") + ".example";
        // A 30-day key is issued for a unique domain. It comes back through TempData under
        // IssuedKey and must validate for that domain.
        await admin.IssueLicense(domain, 30, "مشتری", null, null, default);
        var key = Assert.IsType<string>(admin.TempData["IssuedKey"]);
        Assert.True(keys.Validate(key, domain).Valid);
        var plan = ShopApp.Unique("پلن");
        // A plan with 0 days and a negative price is saved with 1 day and a price of 0, as read
        // back after the page render.
        await admin.SaveLicensePlan(new LicensePlan { Title = plan, Days = 0, PriceToman = -5, IsActive = true }, default);

        // The page rendered through the server-mode controller lists the issued domain and key,
        // the revoke form, the saved plan and the public key.
        var html = await Render(call, await admin.License(default));
        Assert.Contains(domain, html);
        Assert.Contains(key, html);
        Assert.Contains("action=\"/Admin/RevokeLicense\"", html);
        Assert.Contains($"value=\"{plan}\"", html);
        Assert.Contains(keys.PublicKeyBase64, html);
        var saved = await app.WithDbAsync(db => db.LicensePlans.SingleAsync(p => p.Title == plan));
        Assert.Equal((1, 0m), (saved.Days, saved.PriceToman));

        var id = await app.WithDbAsync(db => db.IssuedLicenses.Where(l => l.Domain == domain).Select(l => l.Id).SingleAsync());
        // Revoking marks the row as revoked rather than deleting it, since the row is still found
        // by its id afterwards.
        await admin.RevokeLicense(id, default);
        Assert.True(await app.WithDbAsync(db => db.IssuedLicenses.Where(l => l.Id == id).Select(l => l.IsRevoked).SingleAsync()));
        File.Delete(options.Value.SigningKeyPath);
    }
}
