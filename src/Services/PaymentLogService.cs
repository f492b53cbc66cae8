using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Payment log listing across PaymentTransaction joined with Order / LicenseOrder / ShopUser,
/// filtered by gateway and status. Aggregates SQL-side, then projects just the current page
/// in the same query so there are no N+1 lookups.
/// </summary>
public class PaymentLogService
{
    private readonly ShopDbContext _db;
    public const int PageSize = 50;

    public PaymentLogService(ShopDbContext db) { _db = db; }

    /// <summary>
    /// Returns one page of payment rows for the active status tab and gateway, with counts and
    /// revenue computed over all matching rows, not just the page.
    /// </summary>
    public async Task<PaymentLogViewModel> SearchAsync(
        string? query,
        PaymentLogStatusFilter status = PaymentLogStatusFilter.All,
        PaymentGateway? gateway = null,
        int page = 1,
        CancellationToken ct = default)
    {
        // Zero or negative page numbers fall back to the first page. Page 3 skips (3 - 1) * 50 =
        // 100 rows.
        page = Math.Max(1, page);
        query = (query ?? "").Trim();

        // ── Build the base IQueryable for THIS page only ──────────────────────
        var baseQuery =
            from tx  in _db.PaymentTransactions
            where (gateway == null || tx.Gateway == gateway)
            join o  in _db.Orders        on tx.OrderId        equals (long?)o.Id  into og
            from o  in og.DefaultIfEmpty()
            join lo in _db.LicenseOrders on tx.LicenseOrderId equals (long?)lo.Id into log
            from lo in log.DefaultIfEmpty()
            join u  in _db.Users         on (o != null ? o.UserId : lo!.UserId) equals u.Id into ug
            from u  in ug.DefaultIfEmpty()
            select new { tx, o, lo, u };

        // The search matches the tracking number exactly, or part of the RefId, order number,
        // phone or name.
        if (query.Length > 0)
        {
            long.TryParse(query, out var number);
            baseQuery = baseQuery.Where(x => x.tx.TrackingNumber == number
                || (x.tx.RefId != null && x.tx.RefId.Contains(query))
                || (x.o != null && x.o.OrderNumber.Contains(query))
                || (x.u != null && (x.u.Phone.Contains(query) || (x.u.DisplayName != null && x.u.DisplayName.Contains(query)))));
        }

        // Apply rule-status filter in SQL, so totalCount + page match the active tab.
        switch (status)
        {
            // A transaction not yet successful has failed once a result message is stored, and is
            // still pending without one. Status in the row projection must use the same rule.
            case PaymentLogStatusFilter.Successful:
                baseQuery = baseQuery.Where(x => x.tx.IsSuccessful);
                break;
            case PaymentLogStatusFilter.Failed:
                baseQuery = baseQuery.Where(x => !x.tx.IsSuccessful && x.tx.Message != null);
                break;
            case PaymentLogStatusFilter.Pending:
                baseQuery = baseQuery.Where(x => !x.tx.IsSuccessful && x.tx.Message == null);
                break;
        }

        // Stats — same filter applied, computed in SQL, never touch row payloads.
        var totalCount   = await baseQuery.CountAsync(ct);
        // This is layered on the tab filter. On the Failed and Pending tabs it matches nothing, so
        // the success count is 0. On the Successful tab it matches every row.
        var successQuery = baseQuery.Where(x => x.tx.IsSuccessful);
        var successCnt   = await successQuery.CountAsync(ct);
        // Casting to decimal? makes an empty set sum to null instead of throwing. The null then
        // becomes 0.
        var revenue      = await successQuery
            .SumAsync(x => (decimal?)x.tx.Amount, ct) ?? 0m;

        // Page slice — order by latest first.
        var results = await baseQuery
            .OrderByDescending(x => x.tx.Id)
            .Skip((page - 1) * PageSize).Take(PageSize)
            .Select(x => new PaymentLogRow
            {
                TrackingNumber     = x.tx.TrackingNumber,
                Type               = x.tx.LicenseOrderId != null ? "License" : "Order",
                Gateway            = x.tx.Gateway,
                Amount             = x.tx.Amount,
                Status             = x.tx.IsSuccessful ? PaymentLogStatus.Successful
                                   : x.tx.Message != null ? PaymentLogStatus.Failed : PaymentLogStatus.Pending,
                CreatedUtc         = x.tx.CreatedUtc,
                OrderId            = x.tx.OrderId,
                OrderNumber        = x.o != null ? x.o.OrderNumber : null,
                LicenseOrderId     = x.tx.LicenseOrderId,
                UserName           = x.u != null ? x.u.DisplayName ?? x.u.Phone : "—",
                OrderStatus        = x.o != null ? x.o.Status : null,
                LicenseOrderStatus = x.lo != null ? x.lo.Status : null,
                RefId              = x.tx.RefId,
                Message            = x.tx.Message,
            })
            .ToListAsync(ct);

        // Rows that are neither successful nor failed are pending. With 120 matching rows, 90
        // successes and 25 failures, 5 are pending.
        var errorCnt = await baseQuery.CountAsync(x => !x.tx.IsSuccessful && x.tx.Message != null, ct);

        return new PaymentLogViewModel
        {
            Query       = string.IsNullOrEmpty(query) ? null : query,
            Status      = status,
            Gateway     = gateway,
            Results     = results,
            TotalCount  = totalCount,
            SuccessCount= successCnt,
            FailedCount = errorCnt,
            PendingCount= totalCount - successCnt - errorCnt,
            Revenue     = revenue,
            Page        = page,
            PageSize    = PageSize,
        };
    }
}
