/*
 * Drives the account, admin and media controllers through the shared ShopApp harness and checks
 * their results, rendered pages and database rows. Each test builds a ControllerCall for a user,
 * or null for a guest, and an action name, then calls the controller method directly. Views are
 * rendered with RenderAsync and JSON bodies are read through the Json helper. Database checks run
 * through app.WithDbAsync. New phones and users keep tests that share the collection's app and
 * database from seeing each other's rows.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Providers;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class AccountTests(ShopApp app)
{
    /// <summary>
    /// Views HTML-encode non-ASCII and quote characters, so decoding lets the Persian texts and
    /// quoted values below match as written.
    /// </summary>
    private static async Task<string> Render<T>(ControllerCall<T> call, IActionResult result) where T : Controller
        => System.Net.WebUtility.HtmlDecode(await call.RenderAsync(result));

    /// <summary>
    /// Works only for results deriving from ObjectResult, such as Ok or BadRequest, because any
    /// other result makes the cast throw. Default serializer options keep property names as
    /// declared, which is why both lower-case names like ok and Pascal-case names like Id are read.
    /// </summary>
    private static JsonElement Json(IActionResult result) => JsonSerializer.SerializeToElement(((ObjectResult)result).Value);

    /// <summary>The sign-in runs in the service through IHttpContextAccessor, as in a request.</summary>
    private ControllerCall<AccountController> Account(ShopUser? user, string action)
    {
        var call = app.Controller<AccountController>(user, action);
        // Without this, the sign-in service would find no HttpContext, and the Set-Cookie headers
        // checked on call.Http.Response would never be written there.
        call.Get<IHttpContextAccessor>().HttpContext = call.Http;
        return call;
    }

    [Fact]
    public async Task Login_page_then_code_signs_a_new_phone_in_and_a_wrong_code_gets_the_api_message()
    {
        // A fresh phone means no user row exists yet, so the AnyAsync check after the wrong code
        // shows that nothing was created.
        var phone = ShopApp.NewPhone();
        await using var call = Account(null, "Login");
        var html = await Render(call, call.Controller.Login("/Orders/Details/5"));
        Assert.Contains("/Account/SendCode", html);
        // The return URL is written into the page as a quoted string, hence the quotes in the
        // expected text.
        Assert.Contains("\"/Orders/Details/5\"", html);
        // A foreign returnUrl is not followed.
        Assert.DoesNotContain("evil.example", await Render(call, call.Controller.Login("http://evil.example/")));

        // SendCode returns the code as devCode, and it must equal the last code stored for the
        // phone. The requestId it returns has to be passed back by both VerifyCode calls.
        var sent = Json(await call.Controller.SendCode(new(phone), default));
        Assert.True(sent.GetProperty("ok").GetBoolean());
        Assert.Equal(SyberexStore.LastCodeFor(phone), sent.GetProperty("devCode").GetString());
        var requestId = sent.GetProperty("requestId").GetString();

        // A code of "1" cannot match, so the action answers 400 with the message under error and
        // creates no user.
        var wrong = await call.Controller.VerifyCode(new(phone, "1", requestId), default);
        Assert.IsType<BadRequestObjectResult>(wrong);
        Assert.Equal("کد تایید نادرست است.", Json(wrong).GetProperty("error").GetString());
        Assert.False(await app.WithDbAsync(db => db.Users.AnyAsync(u => u.Phone == phone)));

        // With the right code, the first sign-in creates the user as active and not admin, with a
        // login time. Since the user has no display name, the name returned is the phone itself.
        var ok = Json(await call.Controller.VerifyCode(new(phone, SyberexStore.LastCodeFor(phone), requestId), default));
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal(phone, ok.GetProperty("name").GetString());
        // The auth cookie lands on the response of the HttpContext that Account handed to the
        // accessor.
        Assert.Contains("syberex.shop.auth=", call.Http.Response.Headers.SetCookie.ToString());
        var user = await app.WithDbAsync(db => db.Users.SingleAsync(u => u.Phone == phone));
        Assert.True(user.IsActive);
        Assert.False(user.IsAdmin);
        Assert.NotNull(user.LastLoginUtc);

        Assert.Equal("Index", Assert.IsType<RedirectToActionResult>(await call.Controller.Logout()).ActionName);
        // Logging out rewrites the cookie with an empty value, which the "auth=;" text shows.
        Assert.Contains("syberex.shop.auth=;", call.Http.Response.Headers.SetCookie.ToString());

        // A five-digit number is not taken as a phone, and SendCode reports this with ok false
        // rather than an error status.
        var bad = Json(await call.Controller.SendCode(new("12345"), default));
        Assert.False(bad.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task An_inactive_user_is_refused()
    {
        var user = await app.AddUserAsync();
        // ExecuteUpdateAsync deactivates the user straight in the database, without going through
        // the entity AddUserAsync returned.
        await app.WithDbAsync(db => db.Users.Where(u => u.Id == user.Id).ExecuteUpdateAsync(s => s.SetProperty(u => u.IsActive, false)));
        await using var call = Account(null, "VerifyCode");
        var requestId = Json(await call.Controller.SendCode(new(user.Phone), default)).GetProperty("requestId").GetString();

        // Even with a valid code the action refuses. No Set-Cookie header at all shows that the
        // refusal comes before any sign-in.
        var result = await call.Controller.VerifyCode(new(user.Phone, SyberexStore.LastCodeFor(user.Phone), requestId), default);
        Assert.IsType<BadRequestObjectResult>(result);
        Assert.Equal("حساب شما غیرفعال شده است.", Json(result).GetProperty("error").GetString());
        Assert.False(call.Http.Response.Headers.ContainsKey("Set-Cookie"));
    }

    [Fact]
    public async Task Profile_counts_real_orders_and_SaveName_changes_the_name()
    {
        var user = await app.AddUserAsync(name: "قدیمی");
        // Three orders are added. The profile's count of 2 means Paid and Delivered are counted
        // while AwaitingPayment is not.
        await app.WithDbAsync(db =>
        {
            foreach (var status in new[] { OrderStatus.Paid, OrderStatus.Delivered, OrderStatus.AwaitingPayment })
                db.Orders.Add(new Order { OrderNumber = ShopApp.Unique("o"), UserId = user.Id, Status = status, ExpiresUtc = DateTime.UtcNow.AddHours(1) });
            return db.SaveChangesAsync();
        });

        // Each action gets its own ControllerCall, disposed before the next. The new name is then
        // read from the database rather than from either call.
        await using (var call = app.Controller<AccountController>(user, "Profile"))
        {
            var html = await Render(call, await call.Controller.Profile(default));
            Assert.Contains(user.Phone, html);
            Assert.Contains("2 سفارش", html);
            Assert.Contains("action=\"/Account/SaveName\"", html);
            Assert.Contains("/Seller/Register", html);
        }

        await using (var call = app.Controller<AccountController>(user, "SaveName"))
        {
            var result = await call.Controller.SaveName("نام تازه", default);
            Assert.Equal("Profile", Assert.IsType<RedirectToActionResult>(result).ActionName);
        }
        Assert.Equal("نام تازه", await app.WithDbAsync(db => db.Users.Where(u => u.Id == user.Id).Select(u => u.DisplayName).SingleAsync()));
    }

    [Fact]
    public async Task Address_api_lists_moves_the_default_and_deleting_it_promotes_the_newest()
    {
        var user = await app.AddUserAsync();
        var other = await app.AddUserAsync();
        await using var call = app.Controller<AccountController>(user, "MyAddresses");
        // Local helper that saves a complete address where only the id, title and default flag
        // vary. It returns the id from the JSON reply.
        async Task<int> Save(string title, bool isDefault, int? id = null) => Json(await call.Controller.SaveAddress(
            new(id, title, "گیرنده", "09121111111", "تهران", "تهران", "خیابان یک", "1234567890", null, null, isDefault), default))
            .GetProperty("id").GetInt32();

        // Three addresses are saved in order, with the third marked default. The list should then
        // come newest first, and the default flag should have moved off the first address.
        var first = await Save("خانه", true);
        var second = await Save("کار", false);
        var third = await Save("ویلا", true);
        // An address line of a single space counts as missing and is refused with 400.
        Assert.IsType<BadRequestObjectResult>(await call.Controller.SaveAddress(
            new(null, "بی‌نشانی", "گیرنده", null, null, null, " ", null, null, null, false), default));

        var list = Json(await call.Controller.Addresses(default)).EnumerateArray().ToList();
        Assert.Equal([third, second, first], list.Select(a => a.GetProperty("Id").GetInt32()));
        Assert.Equal([true, false, false], list.Select(a => a.GetProperty("IsDefault").GetBoolean()));

        // Editing keeps the id; another user's id makes a new address instead of touching it.
        Assert.Equal(second, await Save("کار جدید", false, second));
        await using (var otherCall = app.Controller<AccountController>(other, "SaveAddress"))
            Assert.NotEqual(first, Json(await otherCall.Controller.SaveAddress(
                new(first, "ربوده", "x", "", "", "", "y", "", null, null, false), default)).GetProperty("id").GetInt32());

        // The rendered list shows the edited title but not the text the other user saved with a
        // borrowed id.
        var html = await Render(call, await call.Controller.MyAddresses(default));
        Assert.Contains("کار جدید", html);
        Assert.Contains("ویلا", html);
        Assert.DoesNotContain("ربوده", html);

        // Deleting the default third address leaves first and second. Second, the newer of the
        // two, becomes default, while first keeps its original title.
        await call.Controller.DeleteAddress(third, default);
        var left = await app.WithDbAsync(db => db.Addresses.Where(a => a.UserId == user.Id).OrderBy(a => a.Id).ToListAsync());
        Assert.Equal([first, second], left.Select(a => a.Id));
        Assert.Equal([false, true], left.Select(a => a.IsDefault));
        Assert.Equal("خانه", left[0].Title);

        // A new Profile call sees the two remaining addresses and shows the promoted default with
        // its city.
        await using var profile = app.Controller<AccountController>(user, "Profile");
        html = await Render(profile, await profile.Controller.Profile(default));
        Assert.Contains("2 آدرس ذخیره‌شده", html);
        Assert.Contains("پیش‌فرض: کار جدید — تهران", html);
    }

    [Fact]
    public async Task An_address_with_only_the_required_fields_is_saved()
    {
        // The optional fields (province, city, postal code) stay null, as the action stores them.
        var user = await app.AddUserAsync();
        await using var call = app.Controller<AccountController>(user, "SaveAddress");
        // Only the receiver name and the address line are given.
        var saved = Json(await call.Controller.SaveAddress(new(null, null, "گیرنده", null, null, null, "نشانی", null, null, null, false), default));
        Assert.True(saved.GetProperty("ok").GetBoolean());
        var list = Json(await call.Controller.Addresses(default)).EnumerateArray().ToList();
        // A null title falls back to a fixed default, and a null phone comes back as an empty
        // string in the list.
        Assert.Equal(("آدرس من", ""), (list.Single().GetProperty("Title").GetString(), list.Single().GetProperty("Phone").GetString()));
    }

    [Fact]
    public async Task Editor_upload_sits_under_the_html_fields_its_url_is_served_and_a_buyer_is_refused()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var buyer = await app.AddUserAsync();
        // A local function, so each upload gets its own unread four-byte stream with a .png name.
        IFormFile File() => new FormFile(new MemoryStream([0x89, 0x50, 0x4E, 0x47]), 0, 4, "file", "pic.png");

        // Each admin editor is rendered with id 0. Its form must hold the upload block targeting
        // the same textarea id: Body for pages and Description for both product editors.
        await using (var admins = app.Controller<AdminController>(admin))
            foreach (var (action, target, page) in new (string, string, Func<AdminController, Task<IActionResult>>)[] {
                ("EditPage", "Body", c => c.EditPage(0, default)), ("EditProduct", "Description", c => c.EditProduct(0, 0, default)),
                ("EditCatalogProduct", "Description", c => c.EditCatalogProduct(0, default)) })
            {
                var html = await admins.Action(action).RenderAsync(await page(admins.Controller));
                Assert.Contains($"<textarea id=\"{target}\"", html);
                Assert.Contains($"<div class=\"editor-upload\" data-target=\"{target}\">", html);
            }

        await using (var call = app.Controller<MediaController>(admin, "UploadEditorFile"))
        {
            // The admin upload returns a URL under /uploads/editor/, which the running app then
            // serves over HTTP as image/png.
            var url = Json(await call.Controller.UploadEditorFile(File(), "IMAGE", default)).GetProperty("url").GetString()!;
            Assert.StartsWith("/uploads/editor/", url);
            var served = await app.CreateClient().GetAsync(url);
            Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
            // The file is found on disk by joining the web root with the URL minus its leading
            // slash. It is deleted so repeated runs leave nothing behind.
            var path = Path.Combine(call.Get<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().WebRootPath, url.TrimStart('/'));
            Assert.True(System.IO.File.Exists(path));
            System.IO.File.Delete(path);
        }

        // A user without admin rights gets an ObjectResult with status 403 rather than a redirect.
        await using (var call = app.Controller<MediaController>(buyer, "UploadEditorFile"))
            Assert.Equal(403, Assert.IsType<ObjectResult>(await call.Controller.UploadEditorFile(File(), "image", default)).StatusCode);
    }
}
