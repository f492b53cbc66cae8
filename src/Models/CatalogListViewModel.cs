/*
 * Carries one page of catalog products for the listing view, with the active query, category and
 * paging values. Two dictionaries keyed by catalog id hold each product's listing count and the
 * current seller's active listing id. ListingCount and MyListingId return 0 for an id missing from
 * its dictionary.
 */
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Models;

/// <summary>داده‌های صفحهٔ فهرست کاتالوگ (خود‌کفایی).</summary>
public class CatalogListViewModel
{
    public IReadOnlyList<CatalogProduct> Items { get; set; } = Array.Empty<CatalogProduct>();
    public IReadOnlyDictionary<int, int> ListingCounts { get; set; } =
        new Dictionary<int, int>();
    /// <summary>شناسهٔ آگهی فعال فروشندهٔ جاری برای هر تنوع — کلید مشترک موجودی/قیمت.</summary>
    public IReadOnlyDictionary<int, int> MyListingIds { get; set; } =
        new Dictionary<int, int>();

    public int ListingCount(int catalogId) =>
        ListingCounts.GetValueOrDefault(catalogId);

    public int MyListingId(int catalogId) =>
        MyListingIds.GetValueOrDefault(catalogId);
    public IReadOnlyList<Category> Categories { get; set; } = Array.Empty<Category>();
    public string? Query { get; set; }
    public int? CategoryId { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 24;
    public int TotalCount { get; set; }

    /// <summary>
    /// Rounds up, so 50 items at 24 per page give 50 / 24.0 = 2.08 and then 3 pages. A PageSize of
    /// zero or less yields 1.
    /// </summary>
    public int TotalPages => PageSize > 0
        ? (int)Math.Ceiling(TotalCount / (double)PageSize)
        : 1;
}
