using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Data;

/// <summary>
/// Runs at every start, so it only adds what is missing: the system pages (about, contact,
/// terms) that ContentPageService serves by slug.
/// </summary>
public static class DataSeeder
{
    public static async Task SeedAsync(ShopDbContext db, CancellationToken ct = default)
    {
        var existing = await db.ContentPages.Select(p => p.Slug).ToListAsync(ct);
        foreach (var page in ContentPageService.SystemPageDefaults().Where(p => !existing.Contains(p.Slug)))
        {
            page.IsPublished = true;
            db.ContentPages.Add(page);
        }
        await db.SaveChangesAsync(ct);
    }
}
