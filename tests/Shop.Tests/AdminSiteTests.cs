/*
 * Exercises the admin controller's site-management actions against the shared test application,
 * calling actions directly rather than over HTTP. Each test creates an admin, seeds rows through
 * app.WithDbAsync, invokes actions on a ControllerCall, then checks the outcome two ways: by
 * reading rows back untracked, and by rendering the resulting view and matching its HTML. Flash
 * reads TempData to tell whether an action that redirects reported an error. PageAsync renders a
 * GET action on its own fresh call. All tests in the collection share one application and
 * database, so names, slugs and codes are made unique, and global state such as settings and the
 * active template is restored in finally blocks.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Providers;
using Shop.Tests.Support;
using WebApplication6.Shop.Controllers;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Infrastructure.Templating;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

/// <summary>The admin panel's site pages: dashboard, monitoring, users, reviews, settings, templates and content.</summary>
[Collection(ShopCollection.Name)]
public class AdminSiteTests(ShopApp app)
{
    /// <summary>
    /// The call acts in the given admin's identity under the given action name. The EditPage test
    /// switches the name with Action before rendering a view returned by a different call.
    /// </summary>
    private ControllerCall<AdminController> Call(ShopUser admin, string action) => app.Controller<AdminController>(admin, action);

    /// <summary>
    /// Returns null when the action set no entry of that kind or stored a non-string value. Tests
    /// treat a null or non-null "Error" as the outcome of actions that redirect instead of
    /// throwing.
    /// </summary>
    private static string? Flash(ControllerCall<AdminController> call, string kind) => call.Controller.TempData[kind] as string;

    /// <summary>Renders a GET action of a fresh request; the text is html-decoded unless raw.</summary>
    private async Task<string> PageAsync(ShopUser admin, string action, Func<AdminController, Task<IActionResult>> run, bool raw = false)
    {
        // The call is disposed once the text is returned, so every page comes from a fresh
        // request. Results of earlier calls therefore appear only if they were saved to the
        // database.
        await using var call = Call(admin, action);
        var html = await call.RenderAsync(await run(call.Controller));
        // Decoding turns character references back into characters, so Persian text written
        // through Razor's encoder can be matched literally. The settings test asks for raw text
        // because it parses the form's attributes itself and decodes each one.
        return raw ? html : WebUtility.HtmlDecode(html);
    }

    [Fact]
    public async Task Dashboard_counts_and_monitoring_shows_request_metrics()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        await app.WithDbAsync(async db =>
        {
            db.Products.Add(new Product { Title = "کالای داشبورد", Slug = ShopApp.Unique("dash"), Price = 1000 });
            db.ContactMessages.Add(new ContactMessage { Name = "پیام‌دهنده", Message = "سلام داشبورد" });
            return await db.SaveChangesAsync();
        });
        // Counts are read from the database rather than assumed, because other tests in the shared
        // database leave rows behind. The unread count covers only messages whose IsRead is false.
        var (products, users, unread) = await app.WithDbAsync(async db =>
            (await db.Products.CountAsync(), await db.Users.CountAsync(), await db.ContactMessages.CountAsync(m => !m.IsRead)));

        var html = await PageAsync(admin, "Index", c => c.Index(default));
        // Each stat is matched with its exact markup, including the class name the view puts on
        // it.
        Assert.Contains($"<b class=\"stat-products\">{products}</b>", html);
        Assert.Contains($"<b class=\"stat-users\">{users}</b>", html);
        Assert.Contains($"<b class=\"stat-messages\">{unread}</b>", html);
        Assert.Contains("admin-nav", html);

        // A request through the pipeline (sent on by the licence guard) is counted and listed.
        var path = "/" + ShopApp.Unique("probe");
        // With redirects off, the probe ends at its first response. The path is unique, so an
        // endpoint row with that path can only have come from this request.
        await app.CreateClient(new() { AllowAutoRedirect = false }).GetAsync(path);
        var metrics = app.Services.GetRequiredService<IMetricsService>();
        // Recording may finish after the response arrives, so the snapshot is polled up to 50
        // times at 20 ms, roughly one second. If it never appears, the page assertion below fails.
        for (var i = 0; i < 50 && !metrics.GetSnapshot().Endpoints.Any(e => e.Path == path); i++)
            await Task.Delay(20);
        await using var call = Call(admin, "Monitoring");
        // Monitoring runs synchronously and its model is the snapshot itself. Rendering that same
        // result means the total in the HTML is compared with the exact snapshot the view
        // received, formatted with N0.
        var result = call.Controller.Monitoring();
        var snapshot = Assert.IsType<MetricsSnapshot>(Assert.IsType<ViewResult>(result).Model);
        html = await call.RenderAsync(result);
        Assert.Contains(path, html);
        Assert.Contains($"<b class=\"total-requests\">{snapshot.TotalRequests:N0}</b>", html);

        // Only the newest 100 slow queries are kept, so the oldest goes however slow it was.
        for (var i = 0; i <= 100; i++)
            metrics.RecordSlowQuery(i == 0 ? "SELECT oldest" : "SELECT newer", i == 0 ? 1e9 : 1);
        Assert.DoesNotContain(metrics.GetSnapshot().SlowQueries, q => q.CommandText == "SELECT oldest");
    }

    [Fact]
    public async Task A_user_is_made_admin_deactivated_and_renamed_but_an_admin_cannot_deactivate_themselves()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var user = await app.AddUserAsync(name: "کاربر عادی");
        await app.WithDbAsync(db =>
        {
            // Gives the details page an address to list; it is checked later by its title text.
            db.Addresses.Add(new UserAddress { UserId = user.Id, Title = "نشانی خانه", FullName = "گیرنده", AddressLine = "خیابان یک" });
            return db.SaveChangesAsync();
        });
        // All four actions run on one call and so share its TempData. The fourth targets the
        // admin's own account and is expected to leave an Error entry.
        await using (var call = Call(admin, "SetUserAdmin"))
        {
            await call.Controller.SetUserAdmin(user.Id, true, null, default);
            await call.Controller.SetUserActive(user.Id, false, null, default);
            // The name is padded with spaces; the stored value checked below shows the action
            // trims it.
            await call.Controller.SetUserName(user.Id, "  نام تازه  ", null, default);
            await call.Controller.SetUserActive(admin.Id, false, null, default);
            Assert.NotNull(Flash(call, "Error"));
        }
        var stored = await app.WithDbAsync(db => db.Users.AsNoTracking().SingleAsync(u => u.Id == user.Id));
        Assert.True(stored.IsAdmin);
        Assert.False(stored.IsActive);
        Assert.Equal("نام تازه", stored.DisplayName);

        // Searching by the user's phone under the Inactive filter finds the account that was just
        // deactivated.
        var html = await PageAsync(admin, "Users", c => c.Users(user.Phone, UserRoleFilter.Inactive, 1, default));
        Assert.Contains("نام تازه", html);
        html = await PageAsync(admin, "UserDetails", c => c.UserDetails(user.Id, default));
        Assert.Contains(user.Phone, html);
        Assert.Contains("نشانی خانه — ", html);
        // The details page of the now inactive user is matched by the label of its activation
        // control.
        Assert.Contains("فعال کردن حساب", html);
    }

    [Fact]
    public async Task A_review_is_approved_replied_to_rejected_with_a_reason_and_deleted()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var buyer = await app.AddUserAsync(name: "نظردهنده");
        var comment = ShopApp.Unique("نظر خوب");
        // The product is saved first so its generated Id exists for the review's ProductId. Both
        // ids are returned together as a tuple.
        var (productId, reviewId) = await app.WithDbAsync(async db =>
        {
            var product = new Product { Title = "کالای نظر", Slug = ShopApp.Unique("rev"), Price = 5000, Stock = 3 };
            db.Products.Add(product);
            await db.SaveChangesAsync();
            var review = new ProductReview { ProductId = product.Id, UserId = buyer.Id, Rating = 4, Comment = comment };
            db.ProductReviews.Add(review);
            await db.SaveChangesAsync();
            return (product.Id, review.Id);
        });

        // The Pending filter plus the unique comment text finds the new review, so a review is
        // expected to start out pending.
        var html = await PageAsync(admin, "Reviews", c => c.Reviews(ReviewStatus.Pending, comment, 1, default));
        Assert.Contains(comment, html);

        await using (var call = Call(admin, "SetReviewStatus"))
        {
            await call.Controller.SetReviewStatus(reviewId, ReviewStatus.Approved, null, null, default);
            await call.Controller.ReplyReview(reviewId, productId, "پاسخ فروشگاه", null, default);
            Assert.Null(Flash(call, "Error"));
        }
        // The reply is stored as its own review row that points to the parent through ParentId. It
        // is flagged as a staff reply and approved at once.
        var reply = await app.WithDbAsync(db => db.ProductReviews.AsNoTracking().SingleAsync(r => r.ParentId == reviewId));
        Assert.True(reply.IsStaffReply);
        Assert.Equal(ReviewStatus.Approved, reply.Status);
        // The product was new, so a RatingCount of 1 after approval and reply means only the
        // approved customer review is counted.
        Assert.Equal(1, await app.WithDbAsync(db => db.Products.Where(p => p.Id == productId).Select(p => p.RatingCount).SingleAsync()));

        await using (var call = Call(admin, "SetReviewStatus"))
            await call.Controller.SetReviewStatus(reviewId, ReviewStatus.Rejected, " تبلیغاتی ", null, default);
        var rejected = await app.WithDbAsync(db => db.ProductReviews.AsNoTracking().SingleAsync(r => r.Id == reviewId));
        Assert.Equal((ReviewStatus.Rejected, "تبلیغاتی"), (rejected.Status, rejected.RejectionReason));
        html = await PageAsync(admin, "Reviews", c => c.Reviews(ReviewStatus.Rejected, comment, 1, default));
        Assert.Contains("دلیل رد: تبلیغاتی", html);

        await using (var call = Call(admin, "DeleteReview"))
            await call.Controller.DeleteReview(reviewId, null, default);
        Assert.False(await app.WithDbAsync(db => db.ProductReviews.AnyAsync(r => r.Id == reviewId || r.ParentId == reviewId)));
    }

    /// <summary>
    /// The settings form as a browser posts it: every field of the rendered form, the checkboxes
    /// only when ticked (ticked ones as the caller says, the others as rendered).
    /// </summary>
    private static Dictionary<string, StringValues> SettingsForm(string html, IReadOnlyDictionary<string, bool> tick)
    {
        // The slice runs from the settings form's action attribute to its closing tag, so inputs
        // of any other form on the page are ignored. If the form were absent, IndexOf would return
        // -1 and the slice would throw.
        var form = html[html.IndexOf("action=\"/Admin/Settings\"", StringComparison.Ordinal)..];
        form = form[..form.IndexOf("</form>", StringComparison.Ordinal)];
        var fields = new List<KeyValuePair<string, string>>();
        // Only input tags are read. Group 1 holds the attribute text between the tag name and the
        // first closing angle bracket.
        foreach (Match input in Regex.Matches(form, "<input ([^>]*)>"))
        {
            // Attr finds name="..." in that attribute text and html-decodes the value; an absent
            // attribute yields null.
            string? Attr(string name) => Regex.Match(input.Groups[1].Value, name + "=\"([^\"]*)\"") is { Success: true } m
                ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
            var name = Attr("name");
            if (name is null) continue;
            if (Attr("type") == "checkbox")
            {
                // Checkbox names have the form values[Key]. Cutting off the prefix and the last
                // character gives the settings key, for example values[Reviews:BuyersOnly] becomes
                // Reviews:BuyersOnly.
                var key = name["values[".Length..^1];
                // A box is posted only when ticked. If the caller named its key, the caller's
                // choice decides; otherwise the box counts as ticked when its rendered tag carries
                // checked. Unticked boxes are left out entirely.
                if (!(tick.TryGetValue(key, out var on) ? on : Attr("checked") is not null)) continue;
            }
            // An input without a value attribute posts an empty string.
            fields.Add(new(name, Attr("value") ?? ""));
        }
        // A name that appears more than once keeps all its values, in document order, as one
        // StringValues.
        return fields.GroupBy(f => f.Key).ToDictionary(g => g.Key, g => new StringValues(g.Select(f => f.Value).ToArray()));
    }

    [Fact]
    public async Task Settings_are_saved_and_read_back_and_an_unticked_checkbox_turns_a_setting_off()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        // Every setting is captured before the test so the finally block can put them back for the
        // other tests sharing this database.
        var before = await app.WithDbAsync(db => db.SiteSettings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value));
        try
        {
            var slogan = ShopApp.Unique("شعار");
            await using (var call = Call(admin, "Settings"))
            {
                // Three keys are posted together; the last one is expected to be ignored by the
                // action.
                await call.Controller.Settings(new Dictionary<string, string>
                {
                    ["Site:Slogan"] = slogan, ["Reviews:BuyersOnly"] = "true", ["Site:Template"] = "hacked",
                }, default);
                // The service is resolved from the same call's scope, so it reads what the action
                // has just saved.
                var settings = call.Get<SettingsService>();
                Assert.Equal(slogan, await settings.GetAsync("Site:Slogan"));
                Assert.True(await settings.GetBoolAsync("Reviews:BuyersOnly"));
                // Keys outside the list are dropped.
                Assert.NotEqual("hacked", await settings.GetAsync("Site:Template"));
            }

            var html = await PageAsync(admin, "Settings", c => c.Settings(default), raw: true);
            // BuyersOnly is posted unticked and AutoApprove ticked; every other box is posted as
            // it was rendered.
            var form = SettingsForm(html, new Dictionary<string, bool> { ["Reviews:BuyersOnly"] = false, ["Sellers:AutoApprove"] = true });
            Assert.Equal(slogan, form["values[Site:Slogan]"].ToString());

            // The posted form goes through the program's own model binding into the action.
            await using (var call = Call(admin, "Settings"))
            {
                // The parsed fields become the request's form, so binding sees exactly what a
                // browser would send.
                call.Http.Request.Form = new FormCollection(form);
                // The descriptor mirrors the action's values parameter, and the binder comes from
                // the application's own factory. The dictionary is therefore bound from the
                // values[Key] fields the same way MVC binds them for the real action.
                var parameter = new Microsoft.AspNetCore.Mvc.Abstractions.ParameterDescriptor
                    { Name = "values", ParameterType = typeof(Dictionary<string, string>), BindingInfo = new BindingInfo() };
                var metadata = call.Get<IModelMetadataProvider>().GetMetadataForType(parameter.ParameterType);
                var binder = call.Get<IModelBinderFactory>().CreateBinder(new ModelBinderFactoryContext
                    { Metadata = metadata, BindingInfo = parameter.BindingInfo, CacheToken = parameter });
                var valueProvider = new FormValueProvider(BindingSource.Form, call.Http.Request.Form, System.Globalization.CultureInfo.InvariantCulture);
                var bound = await call.Get<Microsoft.AspNetCore.Mvc.ModelBinding.ParameterBinder>().BindModelAsync(
                    call.Controller.ControllerContext, binder, valueProvider, parameter, metadata, null, null);
                // BindModelAsync returns the model as object, hence the cast. An unticked box is
                // absent from the dictionary, so the action must read a missing key as off.
                await call.Controller.Settings((Dictionary<string, string>)bound.Model!, default);
                var settings = call.Get<SettingsService>();
                // The fallback is true, so this passes only if false was actually stored; a merely
                // missing key would fail it.
                Assert.False(await settings.GetBoolAsync("Reviews:BuyersOnly", true));
                Assert.True(await settings.GetBoolAsync("Sellers:AutoApprove"));
                // A box left as rendered keeps its value.
                Assert.True(await settings.GetBoolAsync("Reviews:Enabled"));
                Assert.Equal(slogan, await settings.GetAsync("Site:Slogan"));
            }
        }
        finally
        {
            // Restoration runs in a fresh scope whether or not the test failed. Keys the test
            // added are deleted, the captured values are written back, and the www policy is
            // refreshed from the restored settings.
            await using var scope = app.Scope();
            var db = scope.ServiceProvider.GetRequiredService<WebApplication6.Shop.Data.ShopDbContext>();
            var keys = before.Keys.ToList();
            // The keys are a materialised list so EF Core can translate Contains into an IN
            // condition and run the delete in SQL.
            await db.SiteSettings.Where(s => !keys.Contains(s.Key)).ExecuteDeleteAsync();
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            await settings.SetManyAsync(before.ToDictionary(p => p.Key, p => p.Value!));
            await scope.ServiceProvider.GetRequiredService<ForceWwwPolicy>().RefreshAsync(settings);
        }
    }

    [Fact]
    public async Task The_layout_shows_the_logo_slogan_and_footer_text_only_when_set()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var (logo, slogan, footer) = ("/uploads/" + ShopApp.Unique("logo") + ".png", ShopApp.Unique("شعار"), ShopApp.Unique("متن فوتر"));
        // Saves the three site keys through the admin action, then renders the home page on a
        // separate HomeController call so its layout reads the values just stored.
        async Task<string> SaveThenHome(string logoUrl, string sloganText, string footerText)
        {
            await using (var call = Call(admin, "Settings"))
                await call.Controller.Settings(new Dictionary<string, string>
                    { ["Site:Logo"] = logoUrl, ["Site:Slogan"] = sloganText, ["Site:FooterText"] = footerText }, default);
            await using var home = app.Controller<HomeController>();
            return WebUtility.HtmlDecode(await home.RenderAsync(await home.Controller.Index(default)));
        }

        var html = await SaveThenHome(logo, slogan, footer);
        Assert.Contains($"<img src=\"{logo}\"", html);
        Assert.Contains(slogan, html);
        Assert.Contains(footer, html);

        // Empty strings clear all three fields, after which none of the earlier values may appear
        // anywhere on the page.
        html = await SaveThenHome("", "", "");
        Assert.DoesNotContain(logo, html);
        Assert.DoesNotContain(slogan, html);
        Assert.DoesNotContain(footer, html);
    }

    [Fact]
    public async Task The_test_sms_reaches_the_stand_in_and_a_bad_number_is_refused()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var phone = ShopApp.NewPhone();
        await using var call = Call(admin, "TestOrderSms");
        // The messenger is resolved from the call's scope and handed to the action as an argument.
        var messenger = call.Get<SyberexMessenger>();
        await call.Controller.TestOrderSms(phone, messenger, default);
        Assert.Null(Flash(call, "Error"));
        // phone[1..] drops the number's first character, so the match still holds if the stored
        // form of the number starts differently. The reference is the fixed one the test message
        // carries.
        Assert.Contains(SyberexStore.Sent, s => s.Kind == "sms" && s.Phone.EndsWith(phone[1..]) && s.Reference == "TEST-0001");

        // Recording the count before the refused call lets the equal count afterwards show nothing
        // was sent to "12345".
        var sent = SyberexStore.Sent.Count;
        await call.Controller.TestOrderSms("12345", messenger, default);
        Assert.NotNull(Flash(call, "Error"));
        Assert.Equal(sent, SyberexStore.Sent.Count);
    }

    [Fact]
    public async Task A_template_zip_is_uploaded_activated_refused_while_active_and_deleted()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var id = ShopApp.Unique("tpl");
        using var zip = new MemoryStream();
        // The archive holds just the manifest entry. leaveOpen keeps the MemoryStream usable after
        // the archive is disposed, and disposal is what writes out the finished zip.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        await using (var entry = new StreamWriter(archive.CreateEntry(TemplateManager.ManifestFileName).Open()))
            await entry.WriteAsync("{ \"name\": \"قالب آزمایشی\", \"version\": \"1.0\" }");
        // Rewinding lets FormFile read the zip from its start.
        zip.Position = 0;
        var templates = app.Services.GetRequiredService<TemplateManager>();
        try
        {
            await using (var call = Call(admin, "UploadTemplate"))
            {
                await call.Controller.UploadTemplate(new FormFile(zip, 0, zip.Length, "file", "upload.zip"), id, default);
                Assert.Null(Flash(call, "Error"));
                await call.Controller.ActivateTemplate(id, default);
                Assert.Equal(id, templates.ActiveId);
                Assert.Equal(id, await call.Get<SettingsService>().GetAsync("Site:Template"));
                // Deleting the active template is refused with an Error entry, and its folder
                // still exists afterwards.
                call.Controller.DeleteTemplate(id);
                Assert.NotNull(Flash(call, "Error"));
                Assert.True(templates.Exists(id));
            }
            var html = await PageAsync(admin, "Templates", c => Task.FromResult(c.Templates()));
            Assert.Contains("قالب آزمایشی", html);

            await using (var call = Call(admin, "ActivateTemplate"))
            {
                // Once the default template is active again, deleting the uploaded one succeeds
                // without an error.
                await call.Controller.ActivateTemplate(TemplateManager.DefaultId, default);
                call.Controller.DeleteTemplate(id);
                Assert.Null(Flash(call, "Error"));
            }
            Assert.False(templates.Exists(id));
        }
        finally
        {
            // Cleanup always reactivates the default template, and removes the uploaded template's
            // folder if the test stopped before deleting it.
            await using var call = Call(admin, "ActivateTemplate");
            await call.Controller.ActivateTemplate(TemplateManager.DefaultId, default);
            if (templates.All().FirstOrDefault(t => t.Manifest.Id == id) is { } left)
                Directory.Delete(left.Directory, recursive: true);
        }
    }

    [Fact]
    public async Task Categories_are_created_edited_and_deleted_but_not_while_they_have_children()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var name = ShopApp.Unique("دسته");
        await using var call = Call(admin, "SaveCategory");
        var c = call.Controller;
        // An id of 0 creates a category; the fourth argument is the parent id. The edit below
        // passes 4, false, true, which come back as SortOrder 4, IsActive false and ShowOnHome
        // true.
        await c.SaveCategory(0, name, null, null, "🍎", 3, true, false, null, false, default);
        // The lookup by unique name yields the generated Id and slug that the later calls use.
        var parent = await app.WithDbAsync(db => db.Categories.AsNoTracking().SingleAsync(x => x.Name == name));
        await c.SaveCategory(0, name + "-child", null, parent.Id, null, 1, true, false, null, false, default);
        await c.SaveCategory(parent.Id, name + " تازه", parent.Slug, null, null, 4, false, true, null, false, default);
        var edited = await app.WithDbAsync(db => db.Categories.AsNoTracking().SingleAsync(x => x.Id == parent.Id));
        Assert.Equal((name + " تازه", parent.Slug, false, true, 4), (edited.Name, edited.Slug, edited.IsActive, edited.ShowOnHome, edited.SortOrder));

        var html = await PageAsync(admin, "Categories", x => x.Categories(default));
        Assert.Contains(name + " تازه", html);

        // The parent still has a child, so the delete is refused with an Error entry.
        await c.DeleteCategory(parent.Id, default);
        Assert.NotNull(Flash(call, "Error"));
        var child = await app.WithDbAsync(db => db.Categories.SingleAsync(x => x.ParentId == parent.Id));
        // Nor may it be moved under its own subcategory.
        await c.SaveCategory(parent.Id, name + " تازه", parent.Slug, child.Id, null, 4, false, true, null, false, default);
        // The parent's ParentId is still null, so the save that would have created a cycle was not
        // applied.
        Assert.Null(await app.WithDbAsync(db => db.Categories.Where(x => x.Id == parent.Id).Select(x => x.ParentId).SingleAsync()));
        // A category that products still use is kept, with a message.
        var productId = await app.WithDbAsync(async db =>
        {
            var product = new Product { Title = "کالای دسته", Slug = ShopApp.Unique("cat"), Price = 1000, CategoryId = child.Id };
            db.Products.Add(product);
            await db.SaveChangesAsync();
            return product.Id;
        });
        // A product still uses the child, so the category row survives the delete.
        await c.DeleteCategory(child.Id, default);
        Assert.True(await app.WithDbAsync(db => db.Categories.AnyAsync(x => x.Id == child.Id)));
        // With the product removed in SQL the child is unused. The child must be deleted before
        // the parent, because the parent can only go once it has no children.
        await app.WithDbAsync(db => db.Products.Where(p => p.Id == productId).ExecuteDeleteAsync());
        await c.DeleteCategory(child.Id, default);
        await c.DeleteCategory(parent.Id, default);
        Assert.False(await app.WithDbAsync(db => db.Categories.AnyAsync(x => x.Id == parent.Id || x.Id == child.Id)));
    }

    [Fact]
    public async Task Sliders_and_footer_codes_are_created_edited_and_deleted()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var title = ShopApp.Unique("اسلاید");
        // A new slide needs an image.
        await using (var refused = Call(admin, "SaveSlider"))
        {
            // An id of 0 with no image URL is refused, and the check below confirms no row was
            // written.
            await refused.Controller.SaveSlider(0, title, null, null, null, 1, true, null, default);
            Assert.NotNull(Flash(refused, "Error"));
        }
        Assert.False(await app.WithDbAsync(db => db.Sliders.AnyAsync(s => s.Title == title)));
        await using var call = Call(admin, "SaveSlider");
        var c = call.Controller;
        await c.SaveSlider(0, title, "زیر", "/c/x", "/img/slide.png", 1, true, null, default);
        var slider = await app.WithDbAsync(db => db.Sliders.AsNoTracking().SingleAsync(s => s.Title == title));
        // Editing without an image keeps the old one.
        await c.SaveSlider(slider.Id, title, "زیر تازه", null, null, 2, false, null, default);
        slider = await app.WithDbAsync(db => db.Sliders.AsNoTracking().SingleAsync(s => s.Id == slider.Id));
        Assert.Equal(("/img/slide.png", "زیر تازه", false), (slider.ImageUrl, slider.Subtitle, slider.IsActive));
        Assert.Contains("زیر تازه", await PageAsync(admin, "Sliders", x => x.Sliders(default)));
        await c.DeleteSlider(slider.Id, default);
        Assert.False(await app.WithDbAsync(db => db.Sliders.AnyAsync(s => s.Id == slider.Id)));

        var widget = ShopApp.Unique("کد");
        // The footer code is saved as given; after the edit the stored HtmlCode matches the second
        // markup exactly.
        await c.SaveFooterCode(0, widget, "<span>enamad</span>", 1, true, default);
        var saved = await app.WithDbAsync(db => db.FooterWidgets.AsNoTracking().SingleAsync(w => w.Title == widget));
        await c.SaveFooterCode(saved.Id, widget, "<span>enamad-2</span>", 2, false, default);
        saved = await app.WithDbAsync(db => db.FooterWidgets.AsNoTracking().SingleAsync(w => w.Id == saved.Id));
        Assert.Equal(("<span>enamad-2</span>", false), (saved.HtmlCode, saved.IsActive));
        Assert.Contains("enamad-2", await PageAsync(admin, "FooterCodes", x => x.FooterCodes(default)));
        await c.DeleteFooterCode(saved.Id, default);
        Assert.False(await app.WithDbAsync(db => db.FooterWidgets.AnyAsync(w => w.Id == saved.Id)));
    }

    [Fact]
    public async Task Content_pages_are_created_edited_and_deleted_but_a_system_page_is_kept()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var slug = ShopApp.Unique("page");
        await using var call = Call(admin, "EditPage");
        var c = call.Controller;
        // A page without an Id is created, and the action redirects with the new id in its route
        // values. The stored body must no longer contain the script element that was posted.
        var created = Assert.IsType<RedirectToActionResult>(await c.EditPage(new ContentPageFormModel
            { Slug = slug, Title = "صفحهٔ تازه", Body = "<p>متن</p><script>x()</script>", IsPublished = true, SortOrder = 5 }, default));
        var id = (int)created.RouteValues!["id"]!;
        var page = await app.WithDbAsync(db => db.ContentPages.AsNoTracking().SingleAsync(p => p.Id == id));
        Assert.Equal((slug, false), (page.Slug, page.Body.Contains("script")));

        await c.EditPage(new ContentPageFormModel { Id = id, Slug = slug, Title = "عنوان ویرایش‌شده", Body = "متن دوم" }, default);
        Assert.Equal("عنوان ویرایش‌شده", await app.WithDbAsync(db => db.ContentPages.Where(p => p.Id == id).Select(p => p.Title).SingleAsync()));
        // A failed save shows the form again with the error.
        var again = Assert.IsType<ViewResult>(await c.EditPage(new ContentPageFormModel { Id = id, Slug = "about", Title = "x", Body = "" }, default));
        Assert.Contains("رزرو", WebUtility.HtmlDecode(await call.Action("EditPage").RenderAsync(again)));

        Assert.Contains("عنوان ویرایش‌شده", await PageAsync(admin, "Pages", x => x.Pages(default)));
        Assert.Contains("متن دوم", await PageAsync(admin, "EditPage", x => x.EditPage(id, default)));

        // The about page comes from the existing data; deleting it is refused and the row stays.
        var about = await app.WithDbAsync(db => db.ContentPages.Where(p => p.Slug == "about").Select(p => p.Id).SingleAsync());
        await c.DeletePage(about, default);
        Assert.NotNull(Flash(call, "Error"));
        Assert.True(await app.WithDbAsync(db => db.ContentPages.AnyAsync(p => p.Id == about)));
        await c.DeletePage(id, default);
        Assert.False(await app.WithDbAsync(db => db.ContentPages.AnyAsync(p => p.Id == id)));
    }

    [Fact]
    public async Task Messages_are_marked_read_and_deleted()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var text = ShopApp.Unique("پیام تماس");
        var id = await app.WithDbAsync(async db =>
        {
            var m = new ContactMessage { Name = "فرستنده", Phone = ShopApp.NewPhone(), Subject = "سؤال", Message = text };
            db.ContactMessages.Add(m);
            await db.SaveChangesAsync();
            return m.Id;
        });
        Assert.Contains(text, await PageAsync(admin, "Messages", x => x.Messages(true, 1, default)));

        await using var call = Call(admin, "SetMessageRead");
        // Marking read sets IsRead; the delete that follows removes the row completely.
        await call.Controller.SetMessageRead(id, true, null, default);
        Assert.True(await app.WithDbAsync(db => db.ContactMessages.Where(m => m.Id == id).Select(m => m.IsRead).SingleAsync()));
        await call.Controller.DeleteMessage(id, null, default);
        Assert.False(await app.WithDbAsync(db => db.ContactMessages.AnyAsync(m => m.Id == id)));
    }

    [Fact]
    public async Task Coupons_and_delivery_windows_are_created_edited_and_deleted()
    {
        var admin = await app.AddUserAsync(isAdmin: true);
        var code = ShopApp.Unique("off").ToUpperInvariant();
        await using var call = Call(admin, "SaveCoupon");
        var c = call.Controller;
        // The code is padded and lower-cased, Percent is 150 and MaxDiscount is -5. The stored row
        // shows the code trimmed and upper-cased, Percent capped at 100, MaxDiscount raised to 0
        // and UsageLimit kept at 3. The start time is passed separately as local time.
        await c.SaveCoupon(new Coupon { Code = " " + code.ToLowerInvariant() + " ", Percent = 150, MaxDiscount = -5, UsageLimit = 3 },
            new DateTime(2030, 1, 1, 10, 0, 0), null, default);
        var coupon = await app.WithDbAsync(db => db.Coupons.AsNoTracking().SingleAsync(x => x.Code == code));
        Assert.Equal((100, 0m, 3, true), (coupon.Percent, coupon.MaxDiscount, coupon.UsageLimit, coupon.IsActive));
        // The expected instant goes through the same LocalDateTimeHelper.ToUtc conversion, so the
        // check holds in any time zone the helper uses.
        Assert.Equal(LocalDateTimeHelper.ToUtc(new DateTime(2030, 1, 1, 10, 0, 0))!.Value.Ticks, coupon.StartUtc!.Value.Ticks);

        // A second coupon with the same code is refused.
        await c.SaveCoupon(new Coupon { Code = code }, null, null, default);
        Assert.NotNull(Flash(call, "Error"));
        // Editing a coupon by its Id while keeping its own code is allowed.
        await c.SaveCoupon(new Coupon { Id = coupon.Id, Code = code, Title = "تخفیف ویژه", Percent = 10, IsActive = false }, null, null, default);
        coupon = await app.WithDbAsync(db => db.Coupons.AsNoTracking().SingleAsync(x => x.Id == coupon.Id));
        Assert.Equal(("تخفیف ویژه", 10, false), (coupon.Title, coupon.Percent, coupon.IsActive));
        Assert.Contains("تخفیف ویژه", await PageAsync(admin, "Coupons", x => x.Coupons(default)));
        // Nor may another coupon be edited to take the same code.
        var other = ShopApp.Unique("off").ToUpperInvariant();
        await c.SaveCoupon(new Coupon { Code = other }, null, null, default);
        var otherId = await app.WithDbAsync(db => db.Coupons.Where(x => x.Code == other).Select(x => x.Id).SingleAsync());
        // Changing a second coupon's code to one already taken leaves its stored code unchanged.
        await c.SaveCoupon(new Coupon { Id = otherId, Code = code }, null, null, default);
        Assert.Equal(other, await app.WithDbAsync(db => db.Coupons.Where(x => x.Id == otherId).Select(x => x.Code).SingleAsync()));
        await c.DeleteCoupon(coupon.Id, default);
        Assert.False(await app.WithDbAsync(db => db.Coupons.AnyAsync(x => x.Id == coupon.Id)));

        var title = ShopApp.Unique("عصر");
        // EndHour 30 is stored as 23, while StartHour 16 and ExtraCost 5000 are kept as given.
        await c.SaveDeliveryWindow(new DeliveryWindow { Title = title, StartHour = 16, EndHour = 30, ExtraCost = 5000 }, default);
        var window = await app.WithDbAsync(db => db.DeliveryWindows.AsNoTracking().SingleAsync(w => w.Title == title));
        Assert.Equal((16, 23, 5000m), (window.StartHour, window.EndHour, window.ExtraCost));
        // Editing by Id replaces the hours and the active flag.
        await c.SaveDeliveryWindow(new DeliveryWindow { Id = window.Id, Title = title, StartHour = 17, EndHour = 20, IsActive = false }, default);
        window = await app.WithDbAsync(db => db.DeliveryWindows.AsNoTracking().SingleAsync(w => w.Id == window.Id));
        Assert.Equal((17, 20, false), (window.StartHour, window.EndHour, window.IsActive));
        Assert.Contains(title, await PageAsync(admin, "DeliveryWindows", x => x.DeliveryWindows(default)));
        await c.DeleteDeliveryWindow(window.Id, default);
        Assert.False(await app.WithDbAsync(db => db.DeliveryWindows.AnyAsync(w => w.Id == window.Id)));
    }
}
