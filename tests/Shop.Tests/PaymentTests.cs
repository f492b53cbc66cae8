/*
 * Drives PayController the way a buyer's browser and a gateway's return would, for every
 * PaymentGateway value. Each case checks that an order is settled, its stock taken and an SMS sent
 * only once the payment has really been made. StartAsync and ReturnAsync build a ControllerCall
 * from ShopApp. WithServices can rebuild the controller with some constructor services replaced,
 * which lets tests inject an unreachable DigiPay client or a LicenseSalesService with its own
 * keys. The bank gateways go through Parbad storage and are marked paid with ParbadBankStandIn.
 * The other gateways go to ProvidersUrl, and their payments are looked up and marked paid in
 * PaymentStore. Further tests call each provider client directly, and one test pays a licence
 * order and then validates the key that was issued.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Parbad;
using Parbad.Storage.EntityFrameworkCore.Context;
using Providers;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Infrastructure.Payment;
using WebApplication6.Shop.Options;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

/// <summary>Each gateway through the Parbad or Providers stand-in, the provider clients, a licence order.</summary>
[Collection(ShopCollection.Name)]
public class PaymentTests(ShopApp app)
{
    /// <summary>Renders the result; Razor writes Persian text as character references.</summary>
    private static async Task<string> Html<T>(ControllerCall<T> call, IActionResult result) where T : Controller
        => WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>
    /// Pairs the action result with TempData["Error"], which is read after the action runs because
    /// the controller leaves its message for the buyer there.
    /// </summary>
    private sealed record Outcome(IActionResult Result, string? Error);

    [Fact]
    public async Task With_only_the_shop_database_named_the_payment_store_makes_its_tables_there()
    {
        // Only the ShopDb connection string is supplied, so AddShopParbad must place Parbad's
        // storage in the shop database itself.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:ShopDb"] = ShopApp.Db + "shop_test" }).Build();
        await using var services = new ServiceCollection().AddShopParbad(configuration).BuildServiceProvider();
        // The tables must be created before the query, because an EF Core query against a missing
        // table throws; a fresh store then reports no payments.
        await services.EnsureParbadStorageAsync();
        await using var scope = services.CreateAsyncScope();
        Assert.False(await scope.ServiceProvider.GetRequiredService<ParbadDataContext>().Payments.AnyAsync());
    }

    /// <summary>A PayController on the call's request, with some of its services replaced.</summary>
    private static PayController WithServices(ControllerCall<PayController> call, params object[] services)
    {
        // With nothing to replace, the call's own controller is returned as is.
        if (services.Length == 0) return call.Controller;
        // ActivatorUtilities fills matching constructor parameters from the given objects and
        // resolves the rest from the call's services.
        var pay = ActivatorUtilities.CreateInstance<PayController>(call.Services, services);
        // Copying the context, TempData and Url makes the rebuilt controller act on the same
        // request, so callers reading call.Controller's TempData see the rebuilt controller's
        // messages.
        pay.ControllerContext = call.Controller.ControllerContext;
        pay.TempData = call.Controller.TempData;
        pay.Url = call.Controller.Url;
        return pay;
    }

    /// <summary>Starts a payment as the buyer's browser does; the location is the gateway page.</summary>
    private async Task<(Outcome Outcome, string? Location)> StartAsync(ShopUser user, Func<PayController, Task<IActionResult>> action, params object[] services)
    {
        await using var call = app.Controller<PayController>(user, "Pay");
        // Services that read the request through IHttpContextAccessor then see this call's
        // HttpContext.
        call.Get<IHttpContextAccessor>().HttpContext = call.Http;
        var pay = WithServices(call, services);
        var result = await action(pay);
        // An EmptyResult means the response was written directly, so the gateway address comes
        // from its Location header; a RedirectResult carries it in Url; any other result gives no
        // location.
        var location = result switch
        {
            RedirectResult r => r.Url,
            EmptyResult => call.Http.Response.Headers.Location.ToString(),
            _ => null
        };
        return (new Outcome(result, pay.TempData["Error"] as string), location);
    }

    /// <summary>The gateway's return to the shop, anonymous, as GET (fields in the query) or POSTed form.</summary>
    private async Task<Outcome> ReturnAsync(string method, string url, IReadOnlyDictionary<string, string> fields, params object[] services)
    {
        var uri = new Uri(url);
        var action = uri.AbsolutePath.Split('/')[^1];
        // A null user makes the return anonymous, as a gateway's redirect back carries no shop
        // login.
        await using var call = app.Controller<PayController>(null, action);
        var query = QueryHelpers.ParseQuery(uri.Query);
        var request = call.Http.Request;
        request.Method = method;
        // For GET, the fields are merged into the URL's query, overriding same-named keys; for
        // POST, they become the form and the URL's own query is kept.
        if (method == "GET")
            foreach (var field in fields) query[field.Key] = field.Value;
        else
        {
            request.ContentType = "application/x-www-form-urlencoded";
            request.Form = new FormCollection(fields.ToDictionary(f => f.Key, f => new StringValues(f.Value)));
        }
        // The query is rebuilt in both branches, so the GET fields and the URL's original
        // parameters reach the controller together.
        request.QueryString = QueryString.Create(query);
        call.Get<IHttpContextAccessor>().HttpContext = call.Http;
        var pay = WithServices(call, services);
        var result = action switch
        {
            "Verify" => await pay.Verify(default),
            "SamanVerify" => await pay.SamanVerify(default),
            "ZarinPalCallback" => await pay.ZarinPalCallback(long.Parse(query["tn"]!), default),
            "DigiPayCallback" => await pay.DigiPayCallback(default),
            "SnappPayCallback" => await pay.SnappPayCallback(default),
            "TorobPayCallback" => await pay.TorobPayCallback(default),
            _ => throw new InvalidOperationException("No callback at " + url)
        };
        return new Outcome(result, pay.TempData["Error"] as string);
    }

    private static void AssertBackToStart(Outcome outcome, long orderId, string result)
    {
        var redirect = Assert.IsType<RedirectToActionResult>(outcome.Result);
        // A gateway return must send the buyer back to Start for the same order id, with result
        // "failed" or "success".
        Assert.Equal(("Start", orderId, result), (redirect.ActionName, (long)redirect.RouteValues!["id"]!, (string)redirect.RouteValues["result"]!));
    }

    /// <summary>
    /// Handles the two location shapes. For example, "/VirtualGateway?token=abc" gives "abc", while
    /// a provider page ending "/StartPay/XYZ" gives "XYZ". A relative location is resolved against
    /// localhost because Uri.Query needs an absolute URI.
    /// </summary>
    private static string Token(string location) => location.Contains("token=")
        ? QueryHelpers.ParseQuery(new Uri(new Uri("http://localhost"), location).Query)["token"]!
        : location.Split('/')[^1];

    [Theory]
    [InlineData(PaymentGateway.Mellat)]
    [InlineData(PaymentGateway.Saman)]
    [InlineData(PaymentGateway.ZarinPal)]
    [InlineData(PaymentGateway.DigiPay)]
    [InlineData(PaymentGateway.SnappPay)]
    [InlineData(PaymentGateway.TorobPay)]
    public async Task Each_gateway_sends_the_buyer_to_its_page_and_back_and_pays_only_once_the_payment_is_made(PaymentGateway gateway)
    {
        var shop = await BuyingTests.ShopAsync(app);
        var order = await BuyingTests.OrderAsync(app, shop);
        await using var scope = app.Scope();
        // Turns on order SMS notices so that the end of the test can look for the buyer's SMS.
        await scope.ServiceProvider.GetRequiredService<SettingsService>().SetAsync("Notify:OrderSms", "true");

        var (started, location) = await StartAsync(shop.Buyer, pay => pay.Pay(order.Id, gateway, default));
        Assert.Null(started.Error);
        Assert.NotNull(location);
        var token = Token(location);
        // Mellat and Saman go through the Parbad gateway inside the shop; every other gateway
        // sends the buyer to ProvidersUrl.
        var bank = gateway is PaymentGateway.Mellat or PaymentGateway.Saman;

        // The gateway page answers unpaid and leads back to the shop.
        string page;
        (string Method, string Url, Dictionary<string, string> Fields) back;
        if (bank)
        {
            Assert.StartsWith("/VirtualGateway?token=", location);
            // Redirects are not followed so that the gateway page's own HTML is read.
            page = await app.CreateClient(new() { AllowAutoRedirect = false }).GetStringAsync(location);
            // Mellat returns by GET to Verify with the token in the query, while Saman POSTs the
            // token to SamanVerify.
            back = gateway == PaymentGateway.Mellat
                ? ("GET", "http://localhost/Pay/Verify?token=" + token, new())
                : ("POST", "http://localhost/Pay/SamanVerify", new() { ["token"] = token });
            Assert.Contains("پرداخت انجام نشد", page);
        }
        else
        {
            Assert.StartsWith(app.ProvidersUrl, location);
            using var browser = new HttpClient();
            page = await browser.GetStringAsync(location);
            // PaymentStore gives the method, URL and fields that the provider would send back for
            // this payment in its current state.
            var callback = PaymentStore.CallbackFor(PaymentStore.Find(token)!);
            back = (callback.Method, callback.Url, callback.Fields.ToDictionary());
            Assert.Contains("پرداخت نشده", page);
        }
        // Either way, the gateway page must lead to the shop's return path.
        Assert.Contains(new Uri(back.Url).AbsolutePath, page);

        var unpaid = await ReturnAsync(back.Method, back.Url, back.Fields);
        AssertBackToStart(unpaid, order.Id, "failed");
        // An unpaid return both fails and leaves a message for the buyer.
        Assert.False(string.IsNullOrEmpty(unpaid.Error));

        if (!bank)
        {
            // A return claiming success is checked with the provider, which says it isn't paid.
            var forged = new Dictionary<string, string>(back.Fields);
            // Only keys the provider actually sends are overwritten, so each gateway's own success
            // flag is forged without adding fields it never sends.
            foreach (var (key, value) in new[] { ("Status", "OK"), ("result", "SUCCESS"), ("state", "OK") })
                if (forged.ContainsKey(key)) forged[key] = value;
            var claimed = await ReturnAsync(back.Method, back.Url, forged);
            AssertBackToStart(claimed, order.Id, "failed");
            // The controller checks with the provider rather than trusting the return; ZarinPal's
            // client reports its own wording, while the other providers share one message.
            Assert.Equal(gateway == PaymentGateway.ZarinPal ? "پرداخت زرین‌پال انجام نشده است." : "پرداخت انجام نشده است.", claimed.Error);
        }
        // Neither the unpaid return nor the forged one has moved the order out of AwaitingPayment.
        Assert.Equal(OrderStatus.AwaitingPayment, await app.WithDbAsync(db => db.Orders.Where(o => o.Id == order.Id).Select(o => o.Status).SingleAsync()));

        // The test pays; the same return now settles the order.
        if (bank) Assert.True(await ParbadBankStandIn.MarkPaidAsync(scope.ServiceProvider.GetRequiredService<ParbadDataContext>(), token));
        else
        {
            Assert.True(PaymentStore.MarkPaid(token));
            // Marking the payment as paid changes what the provider sends back, so the callback is
            // read again before returning.
            var callback = PaymentStore.CallbackFor(PaymentStore.Find(token)!);
            back = (callback.Method, callback.Url, callback.Fields.ToDictionary());
        }
        var paid = await ReturnAsync(back.Method, back.Url, back.Fields);
        AssertBackToStart(paid, order.Id, "success");

        var (settled, stock) = await app.WithDbAsync(async db => (
            await db.Orders.SingleAsync(o => o.Id == order.Id),
            await db.Products.Where(p => p.Id == shop.Own.Id).Select(p => p.Stock).SingleAsync()));
        // The order records the gateway it was paid through, and the product's stock has been
        // taken down to 9 by this order.
        Assert.Equal((OrderStatus.Paid, gateway, 9), (settled.Status, settled.Gateway!.Value, stock));

        // A repeated return changes nothing.
        AssertBackToStart(await ReturnAsync(back.Method, back.Url, back.Fields), order.Id, "success");
        // The repeated return still reports success but does not take stock a second time.
        Assert.Equal(9, await app.WithDbAsync(db => db.Products.Where(p => p.Id == shop.Own.Id).Select(p => p.Stock).SingleAsync()));

        // The SMS may arrive after the return completes, so the test polls for up to 50 × 100 ms,
        // about 5 seconds, before asserting.
        for (var i = 0; i < 50 && !SyberexStore.Sent.Any(s => s.Kind == "sms" && s.Reference == order.OrderNumber && s.Phone == shop.Buyer.Phone); i++)
            await Task.Delay(100);
        Assert.Contains(SyberexStore.Sent, s => s.Kind == "sms" && s.Reference == order.OrderNumber && s.Phone == shop.Buyer.Phone);

        // The receipt is rendered from Start with result "success" and names the gateway by
        // PaymentLogRow.GatewayTitle.
        await using var receipt = app.Controller<PayController>(shop.Buyer, "Start");
        var html = await Html(receipt, await receipt.Controller.Start(order.Id, "success", default));
        Assert.Contains("پرداخت با موفقیت انجام شد", html);
        Assert.Contains(WebApplication6.Shop.Models.PaymentLogRow.GatewayTitle(gateway), html);
    }

    [Fact]
    public async Task A_forged_or_empty_return_sends_home_without_an_error()
    {
        // The cases are an unknown token, a missing token, and SnappPay and DigiPay returns that
        // claim success for ids matching no transaction. None of them can be tied to an order, so
        // each goes to Home/Index rather than to a failure page.
        foreach (var (method, url, fields) in new (string, string, Dictionary<string, string>)[]
        {
            ("GET", "http://localhost/Pay/Verify?token=no-such-token", new()),
            ("GET", "http://localhost/Pay/Verify", new()),
            ("POST", "http://localhost/Pay/SnappPayCallback", new() { ["transactionId"] = "999999999", ["state"] = "OK" }),
            ("POST", "http://localhost/Pay/DigiPayCallback", new() { ["providerId"] = "x", ["result"] = "SUCCESS" }),
        })
        {
            var outcome = await ReturnAsync(method, url, fields);
            var redirect = Assert.IsType<RedirectToActionResult>(outcome.Result);
            Assert.Equal(("Index", "Home"), (redirect.ActionName, redirect.ControllerName));
        }
    }

    [Fact]
    public async Task An_unreachable_provider_gives_a_message_not_an_error_page()
    {
        var shop = await BuyingTests.ShopAsync(app);
        var order = await BuyingTests.OrderAsync(app, shop);
        // Port 9 on the loopback address is the discard port, where nothing is expected to listen,
        // so the client's first request fails to connect.
        var nowhere = new DigiPayService(new HttpClient(),
            Options.Create(new DigiPayOptions { BaseUrl = "http://127.0.0.1:9", ClientId = "c", ClientSecret = "s", UserName = "u", Password = "p" }),
            NullLogger<DigiPayService>.Instance);

        await using var call = app.Controller<PayController>(shop.Buyer, "Pay");
        // PaymentService is built with the unreachable DigiPay client in place of the registered
        // one, and the controller is then built on that service.
        var payments = ActivatorUtilities.CreateInstance<PaymentService>(call.Services, nowhere);
        var pay = WithServices(call, payments);
        var outcome = new Outcome(await pay.Pay(order.Id, PaymentGateway.DigiPay, default), pay.TempData["Error"] as string);
        AssertBackToStart(outcome, order.Id, "failed");
        Assert.Equal("ارتباط با دیجی‌پی برقرار نشد.", outcome.Error);
        // The same message is stored on the order's single transaction, so the payment log shows
        // why it failed.
        Assert.Equal("ارتباط با دیجی‌پی برقرار نشد.", await app.WithDbAsync(db => db.PaymentTransactions
            .Where(t => t.OrderId == order.Id).Select(t => t.Message).SingleAsync()));

        // The same call is switched to the Start action so that the failure page renders, showing
        // the stored message.
        var html = await Html(call, await call.Action("Start").Controller.Start(order.Id, "failed", default));
        Assert.Contains("ارتباط با دیجی‌پی برقرار نشد.", html);
        Assert.Contains("پرداخت انجام نشد", html);
    }

    [Fact]
    public async Task ZarinPal_client_requests_and_verifies_only_a_paid_authority()
    {
        await using var scope = app.Scope();
        var zarinPal = scope.ServiceProvider.GetRequiredService<IZarinPalService>();
        Assert.True(zarinPal.IsConfigured);
        // An amount of 10 is rejected by the provider at request time, before any authority is
        // issued.
        Assert.Equal("اطلاعات ارسالی به زرین‌پال نامعتبر است.", (await zarinPal.RequestAsync(10, "کم", "http://localhost/back", null, "1")).Message);

        var request = await zarinPal.RequestAsync(15_000, "آزمون", "http://localhost/back", "09120000000", "77");
        Assert.True(request.Success, request.Message);
        // The payment page URL is the provider's StartPay path followed by the authority.
        Assert.Equal(app.ProvidersUrl + "/zarinpal/pg/StartPay/" + request.Authority, zarinPal.StartPayUrl(request.Authority!));
        Assert.Equal("پرداخت زرین‌پال انجام نشده است.", (await zarinPal.VerifyAsync(15_000, request.Authority!)).Message);
        // A wrong amount is reported as a mismatch even while the payment is still unpaid.
        Assert.Equal("مبلغ پرداخت با مبلغ تراکنش یکسان نیست.", (await zarinPal.VerifyAsync(14_000, request.Authority!)).Message);

        // Once paid, verification succeeds and returns the masked card number.
        PaymentStore.MarkPaid(request.Authority!);
        var verified = await zarinPal.VerifyAsync(15_000, request.Authority!);
        Assert.True(verified.Success, verified.Message);
        Assert.Equal("502229******5995", verified.CardPan);
        // A second verification of a paid authority returns the same RefId.
        Assert.Equal(verified.RefId, (await zarinPal.VerifyAsync(15_000, request.Authority!)).RefId);
    }

    [Fact]
    public async Task DigiPay_client_opens_a_ticket_and_verifies_only_a_paid_purchase()
    {
        await using var scope = app.Scope();
        var digiPay = scope.ServiceProvider.GetRequiredService<IDigiPayService>();
        var ticket = await digiPay.CreatePurchaseTicketAsync("09120000000", 50_000, "4242", "http://localhost/back");
        Assert.True(ticket.Success, ticket.Message);
        Assert.StartsWith(app.ProvidersUrl + "/digipay/pay/", ticket.Data!.RedirectUrl);

        // The tracking code that DigiPay's return would carry is looked up from the store by the
        // ticket.
        var trackingCode = PaymentStore.Find(ticket.Data.Ticket!)!.TrackingCode!;
        Assert.Equal("پرداخت انجام نشده است.", (await digiPay.VerifyPurchaseAsync(trackingCode, "4242")).Message);
        PaymentStore.MarkPaid(ticket.Data.Ticket!);
        // A provider id other than the one the ticket was opened with, 4243 instead of 4242, finds
        // no transaction.
        Assert.Equal("تراکنش یافت نشد.", (await digiPay.VerifyPurchaseAsync(trackingCode, "4243")).Message);
        var verified = await digiPay.VerifyPurchaseAsync(trackingCode, "4242");
        Assert.True(verified.Success, verified.Message);
        Assert.Equal(("4242", 50_000L), (verified.Data!.ProviderId, verified.Data.Amount));
    }

    [Fact]
    public async Task SnappPay_client_checks_eligibility_and_verifies_settles_only_a_paid_token()
    {
        await using var scope = app.Scope();
        var snappPay = scope.ServiceProvider.GetRequiredService<ISnappPayService>();
        var eligible = await snappPay.GetEligibilityAsync(2_000_000);
        Assert.True(eligible.Success && eligible.Data!.Eligible && eligible.Data.TitleMessage is not null, eligible.Message);

        // SnappPay takes the mobile with the +98 prefix and a cart whose totals equal the amount.
        var token = await snappPay.GetPaymentTokenAsync(new SnappPayPaymentTokenRequest
        {
            Amount = 2_000_000, Mobile = "+989120000000", ReturnUrl = "http://localhost/back", TransactionId = "00042",
            CartList = [new SnappPayCart { CartId = 1, TotalAmount = 2_000_000, CartItems = [new SnappPayCartItem { Id = 1, Amount = 2_000_000, Count = 1, Name = "کالا", Category = "کالا" }] }]
        });
        Assert.True(token.Success, token.Message);
        var paymentToken = token.Data!.PaymentToken!;
        Assert.StartsWith(app.ProvidersUrl + "/snapppay/pay/", token.Data.PaymentPageUrl);
        Assert.Equal("پرداخت انجام نشده است.", (await snappPay.VerifyAsync(paymentToken)).Message);

        PaymentStore.MarkPaid(paymentToken);
        Assert.True((await snappPay.VerifyAsync(paymentToken)).Success);
        // Settling succeeds once and fails on a repeat, and the status then reads SETTLE.
        Assert.True((await snappPay.SettleAsync(paymentToken)).Success);
        Assert.False((await snappPay.SettleAsync(paymentToken)).Success);
        Assert.Equal("SETTLE", (await snappPay.GetStatusAsync(paymentToken)).Data!.Status);
    }

    [Fact]
    public async Task TorobPay_client_checks_eligibility_and_verifies_only_a_paid_token()
    {
        await using var scope = app.Scope();
        var torobPay = scope.ServiceProvider.GetRequiredService<ITorobPayService>();
        Assert.True((await torobPay.GetEligibilityAsync(2_000_000)).Data!.Eligible);

        // TorobPay's cart and item ids are strings, where SnappPay's are numbers.
        var token = await torobPay.GetPaymentTokenAsync(new TorobPayPaymentTokenRequest
        {
            Amount = 2_000_000, Mobile = "09120000000", ReturnUrl = "http://localhost/back", TransactionId = "00043",
            CartList = [new TorobPayCart { CartId = "1", TotalAmount = 2_000_000, CartItems = [new TorobPayCartItem { Id = "1", Amount = 2_000_000, Count = 1, Name = "کالا", Category = "کالا" }] }]
        });
        Assert.True(token.Success, token.Message);
        var paymentToken = token.Data!.PaymentToken!;
        Assert.StartsWith(app.ProvidersUrl + "/torobpay/pay/", token.Data.PaymentPageUrl);
        Assert.Equal("پرداخت انجام نشده است.", (await torobPay.VerifyAsync(paymentToken)).Message);

        PaymentStore.MarkPaid(paymentToken);
        Assert.True((await torobPay.VerifyAsync(paymentToken)).Success);
        // TorobPay has no settle step in this test, so a verified payment reports VERIFY.
        Assert.Equal("VERIFY", (await torobPay.GetStatusAsync(paymentToken)).Data!.Status);
    }

    [Fact]
    public async Task A_licence_order_is_paid_through_pay_license_on_a_licence_server_of_the_tests_own()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        // A unique temporary directory holds the signing key, and the finally block deletes it.
        var dir = Path.Combine(Path.GetTempPath(), ShopApp.Unique("licence-server"));
        try
        {
            await using var scope = app.Scope();
            // A LicenseKeyFactory acting as a licence server with a key path of the test's own can
            // both issue and validate keys here.
            var keys = ActivatorUtilities.CreateInstance<LicenseKeyFactory>(scope.ServiceProvider,
                Options.Create(new LicenseOptions { IsLicenseServer = true, SigningKeyPath = Path.Combine(dir, "signing.key") }));
            // These sales are passed into both StartAsync and ReturnAsync, so the controller
            // issues the key with the factory above.
            var sales = ActivatorUtilities.CreateInstance<LicenseSalesService>(scope.ServiceProvider, keys);
            var plan = await app.WithDbAsync(async db =>
            {
                var p = new LicensePlan { Title = ShopApp.Unique("سالانه"), Days = 365, PriceToman = 900_000 };
                db.LicensePlans.Add(p);
                await db.SaveChangesAsync();
                return p;
            });
            // The domain is given as a full URL; the validation below shows it reduced to
            // myshop.ir.
            var (licenceOrder, error) = await sales.CreateOrderAsync(admin.Id, plan.Id, "https://www.myshop.ir/", "مشتری", admin.Phone);
            Assert.True(licenceOrder is not null, error);

            var (started, location) = await StartAsync(admin, pay => pay.License(licenceOrder.Id, PaymentGateway.Mellat, default), sales);
            // The Mellat start writes its redirect directly, giving an EmptyResult with a Location
            // header.
            Assert.IsType<EmptyResult>(started.Result);
            var token = Token(location!);
            // The transaction amount is the plan's PriceToman of 900,000.
            Assert.Equal(900_000m, await app.WithDbAsync(db => db.PaymentTransactions.Where(t => t.LicenseOrderId == licenceOrder.Id).Select(t => t.Amount).SingleAsync()));

            var unpaid = Assert.IsType<RedirectToActionResult>((await ReturnAsync("GET", "http://localhost/Pay/Verify?token=" + token, new Dictionary<string, string>(), sales)).Result);
            // An unpaid licence return goes to License/Order with result "failed", not to the
            // shop's Start page.
            Assert.Equal(("Order", "License", "failed"), (unpaid.ActionName, unpaid.ControllerName, (string)unpaid.RouteValues!["result"]!));

            await ParbadBankStandIn.MarkPaidAsync(scope.ServiceProvider.GetRequiredService<ParbadDataContext>(), token);
            var paid = Assert.IsType<RedirectToActionResult>((await ReturnAsync("GET", "http://localhost/Pay/Verify?token=" + token, new Dictionary<string, string>(), sales)).Result);
            Assert.Equal(("Order", licenceOrder.Id, "success"), (paid.ActionName, (long)paid.RouteValues!["id"]!, (string)paid.RouteValues["result"]!));

            var issued = await app.WithDbAsync(db => db.LicenseOrders.SingleAsync(o => o.Id == licenceOrder.Id));
            Assert.Equal(LicenseOrderStatus.Paid, issued.Status);
            // The issued key validates for the subdomain shop.myshop.ir and carries the plan's 365
            // days.
            var check = keys.Validate(issued.LicenseKey!, "shop.myshop.ir");
            Assert.True(check.Valid, check.Error);
            Assert.Equal(("myshop.ir", 365), (check.Payload!.Domain, check.Payload.Days));
        }
        finally
        {
            // Runs even when an assertion fails, so no signing key is left in the temp directory.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }
}
