/*
 * Tests for licensing: the licence-required page, key activation through the real pipeline, and
 * the plans page when this site is not the licence server. They also cover buying a plan for a
 * domain, and showing a paid order with its issued key. Tests that need other licence options
 * build their own `LicenseService` and `LicenseController` on the shared DI through `License`, so
 * the shared app's configuration stays unchanged. Plans, orders and domains carry unique names,
 * since all tests share one database.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Options;
using WebApplication6.Shop.Services;
using MsOptions = Microsoft.Extensions.Options.Options;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class LicenseTests(ShopApp app)
{
    /// <summary>Renders the result; the program HTML-encodes Persian text, so the page is decoded.</summary>
    private static async Task<string> Render<T>(ControllerCall<T> call, IActionResult result) where T : Controller
        => WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>
    /// A LicenseController on the program's DI, except for a LicenseService made with licence
    /// options of the test's own; the shared app is untouched. It shares the call's context, so
    /// the call renders its results.
    /// </summary>
    private (ControllerCall<LicenseController> Call, LicenseController Controller) License(
        ShopUser? user, string action, LicenseOptions options)
    {
        // The call supplies the DI scope, HTTP context and renderer; only its controller is
        // swapped for one built on the custom licence service.
        var call = app.Controller<LicenseController>(user, action);
        // `ActivatorUtilities` takes the given options object in place of the registered options
        // and resolves every other dependency from the call's scope.
        var license = ActivatorUtilities.CreateInstance<LicenseService>(call.Services, MsOptions.Create(options));
        var controller = ActivatorUtilities.CreateInstance<LicenseController>(call.Services, license);
        // Context, `TempData` and `Url` are copied over, so the swapped controller writes to the
        // call's `TempData` and generates URLs in the call's route context.
        controller.ControllerContext = call.Controller.ControllerContext;
        controller.TempData = call.Controller.TempData;
        controller.Url = call.Controller.Url;
        return (call, controller);
    }

    /// <summary>
    /// Options that make this controller act as the licence server, as needed for `Buy` and for
    /// signing issued keys.
    /// </summary>
    private static LicenseOptions Server() => new()
    {
        IsLicenseServer = true,
        // The test's own signing key, outside the program's content root.
        SigningKeyPath = Path.Combine(Path.GetTempPath(), "shop-tests-license-signing.key"),
    };

    private Task<LicensePlan> AddPlanAsync() => app.WithDbAsync(async db =>
    {
        // An active plan for one year at 1,250,000 toman; later assertions compare orders against
        // these two numbers.
        var plan = new LicensePlan { Title = ShopApp.Unique("plan"), Days = 365, PriceToman = 1_250_000, SortOrder = 1 };
        db.LicensePlans.Add(plan);
        await db.SaveChangesAsync();
        return plan;
    });

    [Fact]
    public async Task Required_shows_the_state_the_domain_and_the_key_form()
    {
        // With no user and no stored key, the page shows the missing-key message.
        await using var call = app.Controller<LicenseController>(null, "Required");
        var html = await Render(call, await call.Controller.Required(default));
        Assert.Contains("کلید لایسنس ثبت نشده است.", html);
        // The domain shown is the request's host, which is localhost in tests.
        Assert.Contains("<b dir=\"ltr\">localhost</b>", html);
        // The activation form posts the key with an antiforgery token.
        Assert.Contains("action=\"/License/Activate\"", html);
        Assert.Contains("name=\"key\"", html);
        Assert.Contains("__RequestVerificationToken", html);
        // The buy link goes to the configured licence server's plans page.
        Assert.Contains("href=\"http://127.0.0.1:5090/License/Plans\"", html);
    }

    [Fact]
    public async Task Empty_and_malformed_keys_come_back_on_the_licence_page_with_the_validators_message()
    {
        // Through the program's pipeline, with the guard in force.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        // An empty key and a malformed key each get the validator's own message.
        foreach (var (key, message) in new[] { ("", "کلید لایسنس ثبت نشده است."), ("not-a-key", "قالب کلید لایسنس معتبر نیست.") })
        {
            var page = await client.GetStringAsync("/License/Required");
            // A fresh token is scraped from each page and posted with the key; without it the POST
            // would be refused before reaching the action.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var posted = await client.PostAsync("/License/Activate", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["key"] = key, ["__RequestVerificationToken"] = token,
            }));
            // A refused key redirects back to the licence page, and the message appears as an
            // error alert on the next GET.
            Assert.Equal(HttpStatusCode.Redirect, posted.StatusCode);
            Assert.Equal("/License/Required", posted.Headers.Location!.OriginalString);
            var after = WebUtility.HtmlDecode(await client.GetStringAsync("/License/Required"));
            Assert.Contains($"<div class=\"alert error\">{message}</div>", after);
        }
        // Neither key was saved to the settings.
        Assert.Null(await app.WithDbAsync(db => db.SiteSettings.FirstOrDefaultAsync(s => s.Key == "License:Key")));
    }

    [Fact]
    public async Task Plans_off_the_licence_server_redirect_or_explain()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        await using (var call = app.Controller<LicenseController>(admin, "Plans"))
        {
            // On the shared app, which is not the licence server but has a server URL configured,
            // `Plans` redirects to that server's plans page.
            var redirect = Assert.IsType<RedirectResult>(await call.Controller.Plans(default));
            Assert.Equal("http://127.0.0.1:5090/License/Plans", redirect.Url);
        }
        // The two misconfigured cases: no server URL, and a server URL that points at this same
        // site. Both render the `NotLicenseServer` view with an explanation instead of
        // redirecting.
        foreach (var (serverUrl, text) in new[] { ("", "نشانی سرور فروش لایسنس تنظیم نشده است"), ("http://localhost", "به همین سایت اشاره می‌کند") })
        {
            var (call, license) = License(admin, "Plans", new LicenseOptions { ServerUrl = serverUrl });
            await using var _ = call;
            var result = Assert.IsType<ViewResult>(await license.Plans(default));
            Assert.Equal("NotLicenseServer", result.ViewName);
            Assert.Contains(text, await Render(call, result));
        }
    }

    [Fact]
    public async Task On_the_licence_server_a_plan_bought_for_a_domain_awaits_payment_through_the_gateways()
    {
        var admin = await app.AddUserAsync(isAdmin: true, name: "خریدار لایسنس");
        var plan = await AddPlanAsync();
        var (call, license) = License(admin, "Plans", Server());
        await using var _ = call;
        var plans = await Render(call, await license.Plans(default));
        Assert.Contains(plan.Title, plans);
        Assert.Contains("action=\"/License/Buy\"", plans);

        var domain = ShopApp.Unique("shop") + ".ir";
        // The domain is sent with a scheme, a www prefix, upper case and a trailing slash; the
        // stored order holds only the bare lower-case domain.
        var bought = Assert.IsType<RedirectToActionResult>(await license.Buy(plan.Id, "https://www." + domain.ToUpperInvariant() + "/", null!, default));
        Assert.Equal("Order", bought.ActionName);
        var order = await app.WithDbAsync(db => db.LicenseOrders.SingleAsync(o => o.Domain == domain));
        // The order copies the plan's price and days, and the buyer's name and phone, and waits
        // for payment.
        Assert.Equal((order.Id, LicenseOrderStatus.AwaitingPayment, 1_250_000m, 365, admin.Id, "خریدار لایسنس", admin.Phone),
            ((long)bought.RouteValues!["id"]!, order.Status, order.Amount, order.Days, order.UserId!.Value, order.CustomerName, order.CustomerPhone));

        var html = await Render(call.Action("Order"), await license.Order(order.Id, null!, default));
        Assert.Contains(domain, html);
        Assert.Contains("در انتظار پرداخت", html);
        // The order page offers bank gateways for paying the licence.
        Assert.Contains($"/Pay/License?id={order.Id}&gateway=Mellat", html);
        Assert.Contains($"/Pay/License?id={order.Id}&gateway=Saman", html);
        // Installment gateways cannot take a licence payment, so they are not offered.
        Assert.DoesNotContain("gateway=DigiPay", html);
        // No key box is shown until the order is paid.
        Assert.DoesNotContain("id=\"license-key\"", html);

        // A domain without a dot is refused, and so is an inactive plan; nothing is stored.
        var refused = Assert.IsType<RedirectToActionResult>(await license.Buy(plan.Id, "localhost", "x", default));
        Assert.Equal("Plans", refused.ActionName);
        Assert.Equal("دامنهٔ سایت را درست وارد کنید (مثال: myshop.ir).", license.TempData["Error"]);
        // A plan id that matches no plan is also refused, and the admin's order count stays at the
        // one valid purchase.
        Assert.IsType<RedirectToActionResult>(await license.Buy(-1, "other.ir", "x", default));
        Assert.Equal(1, await app.WithDbAsync(db => db.LicenseOrders.CountAsync(o => o.UserId == admin.Id)));

        // Off the licence server, Buy is not there.
        var (shopCall, shop) = License(admin, "Buy", new LicenseOptions { ServerUrl = "" });
        await using var __ = shopCall;
        // With an empty server URL this is not the licence server, so `Buy` answers 404.
        Assert.IsType<NotFoundResult>(await shop.Buy(plan.Id, domain, "x", default));
    }

    [Fact]
    public async Task A_paid_order_shows_its_receipt_and_the_issued_key_and_MyLicenses_lists_only_the_users_orders()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var other = await app.AddUserAsync(isAdmin: true);
        var plan = await AddPlanAsync();
        var options = Server();
        var (call, license) = License(admin, "Order", options);
        await using var _ = call;
        var sales = call.Get<LicenseSalesService>();
        // Two orders for the admin and one for another user; the third is used only to check that
        // `MyLicenses` leaves it out.
        var (paid, _) = await sales.CreateOrderAsync(admin.Id, plan.Id, ShopApp.Unique("paid") + ".ir", "a", admin.Phone);
        var (unpaid, _) = await sales.CreateOrderAsync(admin.Id, plan.Id, ShopApp.Unique("unpaid") + ".ir", "a", admin.Phone);
        var (others, _) = await sales.CreateOrderAsync(other.Id, plan.Id, ShopApp.Unique("other") + ".ir", "b", other.Phone);
        await app.WithDbAsync(async db =>
        {
            // A successful payment for the first order is recorded directly. Its ref id and masked
            // card are checked on the receipt later.
            db.PaymentTransactions.Add(new PaymentTransaction
            {
                Purpose = PaymentPurpose.License, LicenseOrderId = paid!.Id, Gateway = PaymentGateway.Mellat, Amount = paid.Amount,
                TrackingNumber = Random.Shared.NextInt64(1, long.MaxValue), IsSuccessful = true, RefId = "778899", Message = "کارت 603799******1234",
            });
            return await db.SaveChangesAsync();
        });
        // Issued as the payment callback issues it, by a sales service whose key factory signs.
        var issuing = ActivatorUtilities.CreateInstance<LicenseSalesService>(call.Services,
            ActivatorUtilities.CreateInstance<LicenseKeyFactory>(call.Services, MsOptions.Create(options)));
        var (ok, key, _) = await issuing.IssueForPaidOrderAsync(paid!.Id);
        Assert.True(ok);

        var html = await Render(call, await license.Order(paid.Id, "success", default));
        // The issued key fills the read-only key box, and a link jumps to it.
        Assert.Contains($"id=\"license-key\" rows=\"4\" dir=\"ltr\" readonly>{key}</textarea>", html);
        Assert.Contains("778899", html);
        Assert.Contains("603799******1234", html);
        Assert.Contains("بانک ملت", html);
        Assert.Contains("href=\"#license-key\"", html);
        // A paid order offers no payment links.
        Assert.DoesNotContain("/Pay/License", html);
        // An order id that does not exist answers 404.
        Assert.IsType<NotFoundResult>(await license.Order(-5, null!, default));

        var mine = await Render(call.Action("MyLicenses"), await license.MyLicenses(default));
        Assert.Contains(paid.Domain, mine);
        Assert.Contains(key!, mine);
        Assert.Contains(unpaid!.Domain, mine);
        Assert.Contains($"/License/Order/{unpaid.Id}", mine);
        Assert.DoesNotContain(others!.Domain, mine);
        // The unpaid order was created after the paid one, and it is listed before it.
        Assert.True(mine.IndexOf(unpaid.Domain, StringComparison.Ordinal) < mine.IndexOf(paid.Domain, StringComparison.Ordinal));
    }
}
