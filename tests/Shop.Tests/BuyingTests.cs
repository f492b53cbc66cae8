/*
 * Integration tests for buying: cart, coupons, checkout, payment and its expiry, and the buyer's
 * orders with receipt confirmation and invoices. The tests run against a single shared app, so
 * every product, coupon and slug gets a unique name. `ShopAsync` builds a fresh buyer, seller and
 * pair of products for each test. `OrderAsync` drives the same services that checkout uses, so
 * payment tests can start from a placed order. Controllers are called directly through
 * `ControllerCall`, and their results are rendered to HTML and decoded before the text checks.
 * Prices are in whole toman, and the rendered pages show them with thousands separators.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

/// <summary>Cart, coupon, checkout, my orders, receipt confirmation and invoices.</summary>
[Collection(ShopCollection.Name)]
public class BuyingTests(ShopApp app)
{
    /// <summary>Renders the result; Razor writes Persian text as character references.</summary>
    private static async Task<string> Html<T>(ControllerCall<T> call, IActionResult result) where T : Controller
        => WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>A buyer with an address, the store's own product and an approved seller's product.</summary>
    internal sealed record ShopSetup(ShopUser Buyer, int AddressId, Product Own, Product Sellers, Seller Seller);

    /// <summary>
    /// Creates an approved seller with an optional minimum order and a default address for the
    /// buyer. It also adds two products: the store's own at `price`, and the seller's at half that
    /// with 30,000 shipping. With the defaults, that gives 200,000 and 100,000. The buyer and
    /// seller users are added before the database callback, because the seller row and the address
    /// need their ids.
    /// </summary>
    internal static async Task<ShopSetup> ShopAsync(ShopApp app, decimal price = 200_000, int stock = 10, decimal sellerMinimum = 0)
    {
        var buyer = await app.AddUserAsync(name: "خریدار");
        var sellerUser = await app.AddUserAsync(name: "فروشنده");
        return await app.WithDbAsync(async db =>
        {
            var seller = new Seller { UserId = sellerUser.Id, ShopName = ShopApp.Unique("shop"), Phone = sellerUser.Phone, Status = SellerStatus.Approved, MinOrderAmount = sellerMinimum };
            db.Sellers.Add(seller);
            var address = new UserAddress { UserId = buyer.Id, Title = "خانه", FullName = "گیرنده", Phone = buyer.Phone, Province = "تهران", City = "تهران", AddressLine = "خیابان یک", PostalCode = "1234567890", IsDefault = true };
            db.Addresses.Add(address);
            var own = new Product { Title = "کالای فروشگاه", Slug = ShopApp.Unique("own"), Price = price, Stock = stock };
            var sellers = new Product { Seller = seller, Title = "کالای فروشنده", Slug = ShopApp.Unique("sp"), Price = price / 2, Stock = stock, ShippingCost = 30_000 };
            db.Products.AddRange(own, sellers);
            await db.SaveChangesAsync();
            // `address.Id` is read only after `SaveChangesAsync`, once the database has assigned
            // it.
            return new ShopSetup(buyer, address.Id, own, sellers, seller);
        });
    }

    /// <summary>Fills the cart and places the order through the services, as checkout does.</summary>
    internal static async Task<Order> OrderAsync(ShopApp app, ShopSetup shop, int quantity = 1)
    {
        // One scope holds both services, so the cart line and the order come from the same DI
        // scope.
        await using var scope = app.Scope();
        // Only the store's own product goes into the cart, so the order has a single store part
        // and its total is `quantity` × price.
        Assert.True((await scope.ServiceProvider.GetRequiredService<CartService>().AddAsync(shop.Buyer.Id, shop.Own.Id, null, quantity)).ok);
        // The four nulls leave the delivery date, window, note and gateway-related fields unset,
        // so the order carries only the address.
        var (order, error) = await scope.ServiceProvider.GetRequiredService<OrderService>()
            .CreateFromCartAsync(shop.Buyer.Id, new CreateOrderRequest(shop.AddressId, null, null, null, null));
        // On failure the assertion message is the error the service returned.
        Assert.True(order is not null, error);
        return order;
    }

    /// <summary>
    /// Makes a coupon with a unique upper-case code, and lets the caller set its percent, cap,
    /// fixed amount or expiry before it is saved.
    /// </summary>
    private Task<Coupon> CouponAsync(Action<Coupon> set) => app.WithDbAsync(async db =>
    {
        var coupon = new Coupon { Code = ShopApp.Unique("OFF").ToUpperInvariant() };
        set(coupon);
        db.Coupons.Add(coupon);
        await db.SaveChangesAsync();
        return coupon;
    });

    /// <summary>
    /// Controllers report refusals through `TempData["Error"]`; null means the last action set no
    /// error.
    /// </summary>
    private static string? Error(Controller c) => c.TempData["Error"] as string;

    [Fact]
    public async Task Cart_add_by_form_and_xhr_change_remove_and_count()
    {
        // Stock 5 and a 150,000 seller minimum let one cart hit both the stock limit and the
        // minimum, since the seller's product costs 100,000.
        var shop = await ShopAsync(app, stock: 5, sellerMinimum: 150_000);

        await using var call = app.Controller<CartController>(shop.Buyer, "Add");
        // A form post with a local return address redirects back to that address; the cart now
        // holds 2 of the store's product.
        var form = await call.Controller.Add(shop.Own.Id, null, 2, "/p/" + shop.Own.Slug);
        Assert.Equal("/p/" + shop.Own.Slug, Assert.IsType<RedirectResult>(form).Url);
        // An outside return address falls back to the cart.
        Assert.Equal("/Cart", Assert.IsType<RedirectResult>(await call.Controller.Add(shop.Own.Id, null, 1, "https://evil.example/")).Url);

        // With this header, `Add` answers with an object carrying the cart's item count, not with
        // a redirect.
        call.Http.Request.Headers.XRequestedWith = "XMLHttpRequest";
        var xhr = Assert.IsType<OkObjectResult>(await call.Controller.Add(shop.Sellers.Id, null, 1));
        // Count 4 is 2 + 1 of the store's product from the two form posts, plus 1 of the seller's
        // product.
        Assert.Contains("count = 4", xhr.Value!.ToString());
        // More than the stock is refused with the reason, and nothing changes.
        var over = Assert.IsType<BadRequestObjectResult>(await call.Controller.Add(shop.Own.Id, null, 3));
        Assert.Contains("موجودی انبار", over.Value!.ToString());

        // `Action("Index")` switches the call's route so the `Index` view is the one rendered.
        var html = await Html(call, await call.Action("Index").Controller.Index(default));
        Assert.Contains(shop.Own.Title, html);
        Assert.Contains(shop.Seller.ShopName, html);
        // 3 × 200,000 + 100,000, plus the seller's shipping.
        Assert.Contains("700,000", html);
        // 730,000 is the 700,000 of goods plus the seller product's 30,000 shipping.
        Assert.Contains("730,000", html);
        // The seller's part is under its minimum: the cart says so and offers no checkout.
        Assert.Contains($"حداقل مبلغ سفارش از «{shop.Seller.ShopName}» 150,000 تومان است.", html);
        // With the seller's part at 100,000, under its 150,000 minimum, the checkout link is left
        // out, and calling checkout directly also redirects to the cart.
        Assert.DoesNotContain("href=\"/Checkout\"", html);
        await using (var checkout = app.Controller<CheckoutController>(shop.Buyer, "Index"))
            Assert.Equal("Cart", Assert.IsType<RedirectToActionResult>(await checkout.Controller.Index(default)).ControllerName);

        // Lines are ordered by id, so `lines[0]` is the store's product (added first) and
        // `lines[1]` is the seller's.
        var lines = await app.WithDbAsync(db => db.CartItems.Where(c => c.UserId == shop.Buyer.Id).OrderBy(c => c.Id).ToListAsync());
        // Setting 5 matches the stock of 5 and is accepted.
        await call.Controller.Update(lines[0].Id, 5, default);
        // Nine exceeds the seller product's stock of 5, so the update is refused with the stock
        // message and the line keeps 1. That makes the count 5 + 1 = 6.
        await call.Controller.Update(lines[1].Id, 9, default);
        Assert.Equal("موجودی انبار 5 عدد است.", Error(call.Controller));
        Assert.Equal("{ count = 6 }", ((OkObjectResult)await call.Controller.Count(default)).Value!.ToString());

        await call.Controller.Remove(lines[0].Id, default);
        // Updating to zero deletes the line rather than storing a zero quantity.
        await call.Controller.Update(lines[1].Id, 0, default); // zero removes the line too
        Assert.Equal(0, await app.WithDbAsync(db => db.CartItems.CountAsync(c => c.UserId == shop.Buyer.Id)));
        Assert.Contains("سبد خرید شما خالی است", await Html(call, await call.Controller.Index(default)));

        // With no user, `Count` still answers, with zero.
        await using var anonymous = app.Controller<CartController>(null, "Count");
        Assert.Equal("{ count = 0 }", ((OkObjectResult)await anonymous.Controller.Count(default)).Value!.ToString());
    }

    [Fact]
    public async Task Coupon_valid_lowers_the_total_expired_and_unknown_are_refused()
    {
        var shop = await ShopAsync(app);
        // Ten percent of the 200,000 cart is 20,000, which the 15,000 cap lowers to 15,000.
        var valid = await CouponAsync(c => { c.Percent = 10; c.MaxDiscount = 15_000; });
        // This coupon expired a day ago; its fixed amount is never applied.
        var expired = await CouponAsync(c => { c.FixedAmount = 5_000; c.ExpiresUtc = DateTime.UtcNow.AddDays(-1); });

        await using var call = app.Controller<CartController>(shop.Buyer, "ApplyCoupon");
        await call.Controller.Add(shop.Own.Id, null, 1);
        // The code is sent lower-case and padded with spaces; it is still accepted, so it is
        // trimmed and matched regardless of case.
        await call.Controller.ApplyCoupon(" " + valid.Code.ToLowerInvariant() + " ", default);
        Assert.Null(Error(call.Controller));
        var html = await Html(call, await call.Action("Index").Controller.Index(default));
        // 10% of 200,000 is capped at 15,000.
        Assert.Contains(valid.Code, html);
        // 200,000 − 15,000 = 185,000.
        Assert.Contains("185,000", html);

        await call.Controller.ApplyCoupon(expired.Code, default);
        Assert.Equal("مهلت استفاده از این کد تخفیف تمام شده است.", Error(call.Controller));
        await call.Controller.ApplyCoupon("NO-SUCH-CODE", default);
        Assert.Equal("کد تخفیف معتبر نیست.", Error(call.Controller));
        // A refused code also drops the one applied before.
        Assert.Null(call.Http.Session.GetString("cart-coupon"));
    }

    [Fact]
    public async Task Placing_the_order_creates_it_awaiting_payment_with_seller_orders_and_goes_to_pay_start()
    {
        var shop = await ShopAsync(app);
        // A fixed 10,000 discount, independent of the cart total.
        var coupon = await CouponAsync(c => c.FixedAmount = 10_000);
        var window = await app.WithDbAsync(async db =>
        {
            // The window costs 5,000 extra delivery; its unique title lets the page check find it
            // among the windows other tests leave behind.
            var w = new DeliveryWindow { Title = ShopApp.Unique("عصر"), StartHour = 16, EndHour = 20, ExtraCost = 5_000, SortOrder = -1 };
            db.DeliveryWindows.Add(w);
            await db.SaveChangesAsync();
            return w;
        });

        await using var call = app.Controller<CheckoutController>(shop.Buyer, "Index");
        await using (var cart = app.Controller<CartController>(shop.Buyer, "Add"))
        {
            await cart.Controller.Add(shop.Own.Id, null, 2);
            await cart.Controller.Add(shop.Sellers.Id, null, 1);
        }
        // The coupon is put in the session key that `ApplyCoupon` uses, as if it had been applied
        // in the cart.
        call.Http.Session.SetString("cart-coupon", coupon.Code);
        var html = await Html(call, await call.Controller.Index(default));
        // The buyer's saved address is offered as a selectable address on the checkout page.
        Assert.Contains("name=\"addressId\" value=\"" + shop.AddressId + "\"", html);
        Assert.Contains(window.Title, html);
        // The bank gateway is offered as a payment choice on the checkout page.
        Assert.Contains("value=\"Mellat\"", html);
        // The installment providers come from the settings and their stand-in's answers.
        foreach (var gateway in new[] { "ZarinPal", "DigiPay", "SnappPay", "TorobPay" })
            Assert.Contains($"value=\"{gateway}\"", html);
        // The page also links to the form for adding a new address.
        Assert.Contains("/Account/SaveAddress", html);

        // Delivery is asked for two days ahead. The note is padded with spaces, and it is stored
        // trimmed.
        var date = DateTime.Today.AddDays(2);
        var result = Assert.IsType<RedirectToActionResult>(
            await call.Action("Place").Controller.Place(shop.AddressId, date, window.Id, " زنگ نزنید ", null, default));
        // Placing the order redirects to the payment start page, with the new order's id in the
        // route values.
        Assert.Equal(("Start", "Pay"), (result.ActionName, result.ControllerName));
        var id = (long)result.RouteValues!["id"]!;
        // The applied coupon is cleared from the session once the order uses it.
        Assert.Null(call.Http.Session.GetString("cart-coupon"));

        var order = await app.WithDbAsync(db => db.Orders.Include(o => o.SellerOrders).ThenInclude(s => s.Items).SingleAsync(o => o.Id == id));
        Assert.Equal(OrderStatus.AwaitingPayment, order.Status);
        // Subtotal is 2 × 200,000 + 100,000 = 500,000, and shipping is 30,000 + the window's 5,000
        // = 35,000. The total is 500,000 − 10,000 + 35,000 = 525,000.
        Assert.Equal((500_000m, 10_000m, 35_000m, 525_000m), (order.SubTotal, order.DiscountAmount, order.ShippingCost, order.TotalAmount));
        Assert.Equal(coupon.Id, order.CouponId);
        // The window's title is copied onto the order, so the order keeps it even if the window
        // changes later.
        Assert.Equal(("زنگ نزنید", date, window.Title), (order.Note, order.DeliveryDate, order.DeliveryWindowTitle));
        // The order is split into one part per seller; the store's own part has a null `SellerId`,
        // and null sorts first.
        Assert.Equal(new int?[] { null, shop.Seller.Id }, order.SellerOrders.Select(s => s.SellerId).OrderBy(s => s));
        // The three units are 2 of the store's product and 1 of the seller's.
        Assert.Equal(3, order.SellerOrders.Sum(s => s.Items.Sum(i => i.Quantity)));
        // Placing doesn't touch stock; payment does.
        Assert.Equal(10, await app.WithDbAsync(db => db.Products.Where(p => p.Id == shop.Own.Id).Select(p => p.Stock).SingleAsync()));

        await using var pay = app.Controller<PayController>(shop.Buyer, "Start");
        // The start page shows the order number and one pay link per gateway, with the gateway
        // chosen by the query string.
        var start = await Html(pay, await pay.Controller.Start(id, null, default));
        Assert.Contains(order.OrderNumber, start);
        Assert.Contains($"/Pay/Pay/{id}?gateway=Mellat", start);
        Assert.Contains($"/Pay/Pay/{id}?gateway=SnappPay", start);

        // Another buyer can't see it, and with an empty cart checkout sends back to the cart.
        var other = await app.AddUserAsync();
        await using var stranger = app.Controller<PayController>(other, "Start");
        // Another user gets 404 for this order, not a page that reveals it exists.
        Assert.IsType<NotFoundResult>(await stranger.Controller.Start(id, null, default));
        await using var empty = app.Controller<CheckoutController>(other, "Index");
        // `other` has never added anything, so their cart is empty and checkout redirects to the
        // cart.
        Assert.Equal("Cart", Assert.IsType<RedirectToActionResult>(await empty.Controller.Index(default)).ControllerName);
    }

    [Fact]
    public async Task An_installment_gateway_adds_the_surcharge_and_a_bank_gateway_removes_it()
    {
        var shop = await ShopAsync(app);
        // A one-unit order of the store's product: 200,000.
        var order = await OrderAsync(app, shop);
        await using var scope = app.Scope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
        // The setting changes the shared app, so the `finally` block puts it back to 0 for the
        // other tests.
        await settings.SetAsync("Payment:InstallmentSurchargePercent", "5");
        try
        {
            await using var call = app.Controller<PayController>(shop.Buyer, "Pay");
            var html = await Html(call, await call.Action("Start").Controller.Start(order.Id, null, default));
            // 200,000 plus 5% is 210,000.
            Assert.Contains("210,000", html); // the installment price offered beside the bank price

            // Choosing an installment gateway redirects to that provider's pay URL under
            // `app.ProvidersUrl`.
            var result = Assert.IsType<RedirectResult>(await call.Action("Pay").Controller.Pay(order.Id, PaymentGateway.SnappPay, default));
            Assert.StartsWith(app.ProvidersUrl + "/snapppay/pay/", result.Url);
            var charged = await app.WithDbAsync(db => db.Orders.SingleAsync(o => o.Id == order.Id));
            // The order keeps the pre-surcharge amount in `BaseAmount`: 5% of 200,000 is 10,000,
            // so the total becomes 210,000.
            Assert.Equal((10_000m, 5m, 210_000m, 200_000m), (charged.InstallmentSurcharge, charged.InstallmentSurchargePercent, charged.TotalAmount, charged.BaseAmount));

            await using var again = app.Controller<PayController>(shop.Buyer, "Pay");
            // Switching the same order to a bank gateway removes the surcharge, and the total
            // falls back to the base of 200,000.
            await again.Controller.Pay(order.Id, PaymentGateway.ZarinPal, default);
            var bank = await app.WithDbAsync(db => db.Orders.SingleAsync(o => o.Id == order.Id));
            Assert.Equal((0m, 200_000m), (bank.InstallmentSurcharge, bank.TotalAmount));
        }
        finally
        {
            await settings.SetAsync("Payment:InstallmentSurchargePercent", "0");
        }
    }

    [Fact]
    public async Task An_expired_unpaid_order_is_cancelled_and_can_no_longer_be_paid()
    {
        var shop = await ShopAsync(app);
        // Two orders for the same buyer; only the first is backdated.
        var expired = await OrderAsync(app, shop);
        var fresh = await OrderAsync(app, shop);
        // Only `ExpiresUtc` is moved one minute into the past, straight in the database, so the
        // service sees an order whose payment time has run out.
        await app.WithDbAsync(db => db.Orders.Where(o => o.Id == expired.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.ExpiresUtc, DateTime.UtcNow.AddMinutes(-1))));

        await using var scope = app.Scope();
        // `CancelExpiredAsync` acts only on orders past their expiry, so the fresh order is left
        // awaiting payment.
        await scope.ServiceProvider.GetRequiredService<OrderService>().CancelExpiredAsync();
        // Ordered by id, `expired` comes first because it was created first.
        var statuses = await app.WithDbAsync(db => db.Orders.Where(o => o.UserId == shop.Buyer.Id).OrderBy(o => o.Id).Select(o => o.Status).ToListAsync());
        Assert.Equal([OrderStatus.Cancelled, OrderStatus.AwaitingPayment], statuses);

        await using var call = app.Controller<PayController>(shop.Buyer, "Pay");
        // Paying a cancelled order redirects back to `Start`, and no payment transaction is
        // created.
        var result = Assert.IsType<RedirectToActionResult>(await call.Controller.Pay(expired.Id, PaymentGateway.Mellat, default));
        Assert.Equal("Start", result.ActionName);
        Assert.False(await app.WithDbAsync(db => db.PaymentTransactions.AnyAsync(t => t.OrderId == expired.Id)));
        var html = await Html(call, await call.Action("Start").Controller.Start(expired.Id, null, default));
        Assert.Contains("لغوشده", html);
        // The cancelled order's start page shows its cancelled state and offers no pay links.
        Assert.DoesNotContain("/Pay/Pay/", html);
    }

    [Fact]
    public async Task My_orders_details_confirm_receipt_and_invoice()
    {
        // Here the order has one store unit at 200,000 and two seller units at 100,000 each.
        var shop = await ShopAsync(app);
        await using (var cart = app.Controller<CartController>(shop.Buyer, "Add"))
        {
            await cart.Controller.Add(shop.Own.Id, null, 1);
            await cart.Controller.Add(shop.Sellers.Id, null, 2);
        }
        await using var scope = app.Scope();
        var orders = scope.ServiceProvider.GetRequiredService<OrderService>();
        // The order is created straight from the cart with only an address, and is left awaiting
        // payment.
        var (order, _) = await orders.CreateFromCartAsync(shop.Buyer.Id, new CreateOrderRequest(shop.AddressId, null, null, null, null));

        await using var call = app.Controller<OrdersController>(shop.Buyer, "Index");
        // Unpaid: not among my orders, no invoice, no receipt to confirm.
        Assert.DoesNotContain(order!.OrderNumber, await Html(call, await call.Controller.Index(default)));
        Assert.IsType<NotFoundResult>(await call.Controller.Invoice(order.Id));
        var sellerOrder = await app.WithDbAsync(db => db.SellerOrders.SingleAsync(s => s.OrderId == order.Id && s.SellerId == shop.Seller.Id));
        await call.Controller.ConfirmReceipt(sellerOrder.Id, order.Id, default);
        Assert.Equal("این سفارش هنوز پرداخت نشده است.", Error(call.Controller));

        // `MarkPaidAsync` returns true, and it records the gateway and the reference that the
        // invoice shows later.
        Assert.True(await orders.MarkPaidAsync(order.Id, PaymentGateway.Mellat, "REF-1"));
        Assert.Contains(order.OrderNumber, await Html(call, await call.Controller.Index(default)));
        var details = await Html(call, await call.Action("Details").Controller.Details(order.Id, default));
        Assert.Contains(shop.Seller.ShopName, details);
        // The details page has a receipt-confirmation form for each seller part, identified by its
        // `sellerOrderId`.
        Assert.Contains($"name=\"sellerOrderId\" value=\"{sellerOrder.Id}\"", details);
        Assert.Contains($"/Orders/Invoice/{order.Id}", details);

        // Someone else's order: 404 and no confirmation.
        var other = await app.AddUserAsync();
        await using var stranger = app.Controller<OrdersController>(other, "Details");
        Assert.IsType<NotFoundResult>(await stranger.Controller.Details(order.Id, default));
        // A stranger's confirmation is refused with the ownership message, and nothing is
        // credited.
        await stranger.Controller.ConfirmReceipt(sellerOrder.Id, order.Id, default);
        Assert.Equal("این سفارش متعلق به شما نیست.", Error(stranger.Controller));

        // Confirming credits the seller's payout once, however often it is sent.
        var redirect = Assert.IsType<RedirectToActionResult>(await call.Controller.ConfirmReceipt(sellerOrder.Id, order.Id, default));
        Assert.Equal(("Details", order.Id), (redirect.ActionName, (long)redirect.RouteValues!["id"]!));
        // The second confirmation must not credit again; `SellerCredited` on the seller part
        // guards the payout.
        await call.Controller.ConfirmReceipt(sellerOrder.Id, order.Id, default);
        var (balance, confirmed) = await app.WithDbAsync(async db => (
            await db.Sellers.Where(s => s.Id == shop.Seller.Id).Select(s => s.Balance).SingleAsync(),
            await db.SellerOrders.SingleAsync(s => s.Id == sellerOrder.Id)));
        // The seller was created by this test with no balance, so a balance equal to one
        // `PayoutAmount` shows that the payout was credited exactly once.
        Assert.Equal(sellerOrder.PayoutAmount, balance);
        Assert.True(confirmed.SellerCredited);
        Assert.Equal(SellerOrderStatus.Delivered, confirmed.Status);
        // With the store's own part still undelivered, the order as a whole stays Paid.
        Assert.Equal(OrderStatus.Paid, await app.WithDbAsync(db => db.Orders.Where(o => o.Id == order.Id).Select(o => o.Status).SingleAsync()));

        // The store's own part closes the order.
        var ownPart = await app.WithDbAsync(db => db.SellerOrders.SingleAsync(s => s.OrderId == order.Id && s.SellerId == null));
        // Confirming the last undelivered part moves the whole order to Delivered.
        await call.Controller.ConfirmReceipt(ownPart.Id, order.Id, default);
        Assert.Equal(OrderStatus.Delivered, await app.WithDbAsync(db => db.Orders.Where(o => o.Id == order.Id).Select(o => o.Status).SingleAsync()));

        // Without `download`, the invoice renders inside the site layout and links to its own
        // download URL.
        var invoice = await Html(call, await call.Action("Invoice").Controller.Invoice(order.Id));
        Assert.Contains(order.OrderNumber, invoice);
        Assert.Contains("REF-1", invoice);
        Assert.Contains("site-header", invoice);
        Assert.Contains($"/Orders/Invoice/{order.Id}?download=True", invoice);

        await using var download = app.Controller<OrdersController>(shop.Buyer, "Invoice");
        var file = await Html(download, await download.Controller.Invoice(order.Id, download: true));
        // With `download: true`, the response is an attachment named after the order number.
        Assert.Equal($"attachment; filename=\"invoice-{order.OrderNumber}.html\"", download.Http.Response.Headers.ContentDisposition.ToString());
        Assert.StartsWith("<!DOCTYPE html>", file.TrimStart());
        // The download is a standalone HTML document, without the site header.
        Assert.DoesNotContain("site-header", file);
        Assert.Contains(shop.Sellers.Title, file);
        Assert.Contains("200,000", file); // 2 × 100,000 from the seller
    }
}
