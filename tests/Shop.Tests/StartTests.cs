/*
 * Checks startup behaviour of the shared host: migration and DataSeeder.SeedAsync can run a second
 * time without adding system pages, /healthz answers directly, and other pages redirect until they
 * reach /License/Required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shop.Tests.Support;
using WebApplication6.Shop.Data;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class StartTests(ShopApp app)
{
    [Fact]
    public async Task Migration_and_seeding_run_again_without_duplicating_the_system_pages()
    {
        // The program already migrated and seeded once when it started.
        await using var scope = app.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ShopDbContext>();
        // Runs migration and seeding a second time on the already migrated and seeded database.
        await db.Database.MigrateAsync();
        await DataSeeder.SeedAsync(db);

        var slugs = await db.ContentPages.Where(p => p.IsSystem).Select(p => p.Slug).ToListAsync();
        // Exactly three system page slugs prove the second seeding added no duplicates; they are
        // sorted because the query has no order.
        Assert.Equal(["about", "contact", "terms"], slugs.Order());
        Assert.True(await db.ContentPages.Where(p => p.IsSystem).AllAsync(p => p.IsPublished));
    }

    [Fact]
    public async Task Healthz_answers_and_other_pages_lead_to_the_licence_page()
    {
        // Automatic redirects are off so each Location header can be followed by hand and the
        // final path checked.
        var client = app.CreateClient(new() { AllowAutoRedirect = false });
        Assert.Equal("{\"ok\":true}", await client.GetStringAsync("/healthz"));
        foreach (var start in new[] { "/", "/Cart", "/Admin" })
        {
            // A page that needs sign-in goes to the login page first, which the guard also sends on.
            var path = start;
            // At most three hops, so a redirect loop fails the assertion instead of hanging the
            // test.
            for (var hop = 0; hop < 3 && path != "/License/Required"; hop++)
            {
                var response = await client.GetAsync(path);
                // Location may be relative or absolute; resolving it against a base address and
                // taking AbsolutePath gives the same path in both cases.
                path = new Uri(new Uri("http://localhost"), response.Headers.Location!).AbsolutePath;
            }
            Assert.Equal("/License/Required", path);
        }
    }
}
