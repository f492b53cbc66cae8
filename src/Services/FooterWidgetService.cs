using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Admin-entered HTML snippets shown in the site footer (trust badges, scripts). The HTML is
/// stored and shown as entered; only admins can edit it.
/// </summary>
public class FooterWidgetService
{
    private readonly ShopDbContext _db;
    private readonly CatalogCache _cache;

    public FooterWidgetService(ShopDbContext db, CatalogCache cache)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>
    /// The active widgets' HTML joined in SortOrder; empty when there are none.
    /// </summary>
    public Task<string> GetActiveHtmlAsync(CancellationToken ct = default)
        => _cache.GetOrCreateAsync(CatalogCache.FooterWidgetsKey, async () =>
        {
            var parts = await _db.FooterWidgets.AsNoTracking()
                .Where(w => w.IsActive)
                .OrderBy(w => w.SortOrder).ThenBy(w => w.Id)
                .Select(w => w.HtmlCode)
                .ToListAsync(ct);
            return string.Join("\n", parts);
        });

    public Task<List<FooterWidget>> GetAllAsync(CancellationToken ct = default)
        => _db.FooterWidgets.AsNoTracking().OrderBy(w => w.SortOrder).ThenBy(w => w.Id).ToListAsync(ct);

    /// <summary>
    /// Id 0 adds a new widget; any other id updates that widget.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SaveAsync(int id, string? title, string? htmlCode, int sortOrder, bool isActive, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(title)) return (false, "عنوان را وارد کنید.");
        if (string.IsNullOrWhiteSpace(htmlCode)) return (false, "کد HTML را وارد کنید.");

        FooterWidget? widget;
        if (id == 0)
        {
            widget = new FooterWidget();
            _db.FooterWidgets.Add(widget);
        }
        else
        {
            widget = await _db.FooterWidgets.FirstOrDefaultAsync(w => w.Id == id, ct);
            if (widget == null) return (false, "کد فوتر پیدا نشد.");
        }

        widget.Title = title.Trim();
        widget.HtmlCode = htmlCode.Trim();
        widget.SortOrder = sortOrder;
        widget.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
        await _cache.InvalidateAsync(ct);
        return (true, null);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await _db.FooterWidgets.Where(w => w.Id == id).ExecuteDeleteAsync(ct);
        await _cache.InvalidateAsync(ct);
    }
}
