/*
 * Integration tests for the platform pieces behind the shop. They cover templates installed from
 * zip archives, request metrics, image and editor uploads, the background loop that cancels
 * expired unpaid orders, and signing out deactivated users. The tests use the shared app's real
 * services and its HTTP pipeline. Anything they create on disk or in settings is removed again or
 * put back in `finally`, so other tests in the collection are not affected. Two small helpers
 * build in-memory zip archives and form files.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Shop.Tests.Support;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Infrastructure.Templating;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class InfrastructureTests(ShopApp app)
{
    /// <summary>
    /// Redirects and cookies are left to the tests, so a response is seen as the server sent it,
    /// and each request carries only the headers set on it.
    /// </summary>
    private HttpClient Client() => app.CreateClient(new() { AllowAutoRedirect = false, HandleCookies = false });

    [Fact]
    public async Task A_template_zip_installs_and_its_view_replaces_the_default_one_while_active()
    {
        var templates = app.Services.GetRequiredService<TemplateManager>();
        var id = ShopApp.Unique("tpl");
        // The folder the template would be installed to, named after its unique id; the tests
        // check whether it exists.
        var dir = Path.Combine(app.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "Templates", id);
        var client = Client();
        try
        {
            // An entry that climbs out of the folder is refused.
            var (evil, _, _) = await templates.InstallFromZipAsync(Zip(("template.json", "{}"), ("../" + id + ".txt", "x")), id);
            Assert.False(evil);
            Assert.False(Directory.Exists(dir));

            // The template holds a view at the same path as the licence page's view, so while
            // active it replaces that view.
            var zip = Zip(("template.json", "{\"name\":\"آزمایشی\"}"), ("Views/License/Required.cshtml", "<p>template-view @ViewBag.Domain</p>"));
            var (ok, installedId, message) = await templates.InstallFromZipAsync(zip, id);
            Assert.True(ok, message);
            Assert.Equal(id, installedId);
            Assert.Contains(templates.All(), t => t.Manifest.Id == id && t.Manifest.Name == "آزمایشی" && t.HasViews);

            // While the template is active, deleting it is refused. The licence page then renders
            // the template's view, showing the request's domain.
            templates.SetActive(id);
            Assert.False(templates.Delete(id));
            Assert.Contains("template-view localhost", await client.GetStringAsync("/License/Required"));

            // Back on the default template, the licence page renders normally; the inactive
            // template can be deleted, and its folder goes with it.
            templates.SetActive(TemplateManager.DefaultId);
            var response = await client.GetAsync("/License/Required");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.DoesNotContain("template-view", await response.Content.ReadAsStringAsync());
            Assert.True(templates.Delete(id));
            Assert.False(Directory.Exists(dir));
        }
        finally
        {
            // This runs even if an assertion fails, so the shared app never stays on the test
            // template or keeps its folder.
            templates.SetActive(TemplateManager.DefaultId);
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_requests_query_count_reaches_the_metrics()
    {
        // The licence state and the settings are cached; dropped, the next read queries the
        // settings in the request.
        app.Services.GetRequiredService<LicenseService>().Invalidate();
        await using (var scope = app.Scope())
            await scope.ServiceProvider.GetRequiredService<SettingsService>().SetAsync("Tests:Metrics", "1");
        await Client().GetAsync("/License/Required");

        var trace = app.Services.GetRequiredService<IMetricsService>().GetSnapshot()
            .RecentRequests.First(t => t.Path == "/License/Required");
        Assert.True(trace.DbQueryCount > 0);
    }

    [Fact]
    public async Task An_uploaded_image_is_served_from_uploads_and_other_types_or_sizes_are_refused()
    {
        var files = app.Services.GetRequiredService<FileStorageService>();
        // Seven bytes under a .png name; the served file must match them byte for byte.
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var folder = ShopApp.Unique("tests");
        // The extension is upper case and is still accepted.
        var (ok, url, error) = await files.SaveImageAsync(Form(bytes, "logo.PNG"), folder);
        Assert.True(ok, error);
        var path = Path.Combine(app.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, url!.TrimStart('/'));
        try
        {
            Assert.StartsWith($"/uploads/{folder}/", url);
            var response = await Client().GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
        }
        finally
        {
            File.Delete(path);
            // Deleting the file first empties the unique folder, so the non-recursive delete of
            // the folder can succeed.
            Directory.Delete(Path.GetDirectoryName(path)!);
        }

        // These three are refused by type or size; one byte over `MaxImageBytes` is enough.
        Assert.False((await files.SaveImageAsync(Form(bytes, "x.svg"), folder)).ok);
        Assert.False((await files.SaveImageAsync(Form(new byte[FileStorageService.MaxImageBytes + 1], "big.jpg"), folder)).ok);
        Assert.False((await files.SaveEditorFileAsync(Form(bytes, "run.exe"), EditorUploadKind.File, folder)).ok);
    }

    [Fact]
    public async Task The_cleanup_loop_cancels_an_expired_unpaid_order_and_leaves_a_current_one()
    {
        var user = await app.AddUserAsync();
        var (expired, current) = await app.WithDbAsync(async db =>
        {
            // Orders are inserted directly, one expired a minute ago and one expiring in an hour,
            // with no items, so only the cleanup logic decides their fate.
            Order New(int minutes) => new() { OrderNumber = ShopApp.Unique("o"), UserId = user.Id, Status = OrderStatus.AwaitingPayment, ExpiresUtc = DateTime.UtcNow.AddMinutes(minutes) };
            var (a, b) = (New(-1), New(60));
            db.Orders.AddRange(a, b);
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });
        Task<OrderStatus> Status(long id) => app.WithDbAsync(db => db.Orders.Where(o => o.Id == id).Select(o => o.Status).FirstAsync());

        // The program's own loop made its first pass at start and now sleeps; another one made
        // from the program's DI makes its first pass at once.
        var loop = ActivatorUtilities.CreateInstance<PendingOrderCleanupService>(app.Services);
        // A second loop is started here, because the program's own loop has already made its first
        // pass and is asleep.
        await loop.StartAsync(CancellationToken.None);
        try
        {
            // Polls every 100 ms, for at most about 10 seconds, until the expired order is
            // cancelled; the assertions after the loop still check both orders.
            for (var i = 0; i < 100 && await Status(expired) != OrderStatus.Cancelled; i++)
                await Task.Delay(100);
        }
        finally
        {
            // Stopping in `finally` makes sure the extra loop never outlives the test.
            await loop.StopAsync(CancellationToken.None);
        }
        Assert.Equal(OrderStatus.Cancelled, await Status(expired));
        Assert.Equal(OrderStatus.AwaitingPayment, await Status(current));
    }

    [Fact]
    public async Task A_signed_in_user_made_inactive_is_signed_out_on_the_next_request()
    {
        var user = await app.AddUserAsync();
        var admin = await app.AddUserAsync(isAdmin: true);
        var options = app.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>()
            .Get(CookieAuthenticationDefaults.AuthenticationScheme);
        // The cookie is built by protecting a ticket with the app's own cookie options, so the
        // server accepts it as a real sign-in without a login request.
        var ticket = new AuthenticationTicket(ShopClaims.Build(user), CookieAuthenticationDefaults.AuthenticationScheme);
        var cookie = options.Cookie.Name + "=" + options.TicketDataFormat.Protect(ticket);
        var client = Client();
        // Sends one request with the auth cookie and returns all Set-Cookie headers from the
        // response, joined by newlines, or an empty string if there are none.
        async Task<string> SetCookies()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/License/Required");
            request.Headers.Add("Cookie", cookie);
            var response = await client.SendAsync(request);
            return string.Join("\n", response.Headers.TryGetValues("Set-Cookie", out var values) ? values : []);
        }

        // While the user is active, the request leaves the auth cookie alone.
        Assert.DoesNotContain(options.Cookie.Name!, await SetCookies());
        await using (var scope = app.Scope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserAdminService>().SetActiveAsync(user.Id, false, admin.Id)).ok);
        // After the admin deactivates the user, the same cookie gets an empty auth cookie back,
        // which signs the user out.
        Assert.Contains(options.Cookie.Name + "=;", await SetCookies());
    }

    /// <summary>
    /// Builds a zip in memory from name and text pairs, each entry written as UTF-8.
    /// </summary>
    private static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        var zip = new MemoryStream();
        // `leaveOpen` keeps the stream usable after the archive is disposed, and disposing the
        // archive is what finishes writing the zip into the stream.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
            {
                // Each entry's writer is disposed before the next entry is created, since a zip
                // being created allows only one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(text);
            }
        // The stream is rewound so the installer reads the archive from its start.
        zip.Position = 0;
        return zip;
    }

    /// <summary>
    /// A form file over the whole byte array, posted under the field name "file" with the given
    /// file name.
    /// </summary>
    private static FormFile Form(byte[] bytes, string name) => new(new MemoryStream(bytes), 0, bytes.Length, "file", name);
}
