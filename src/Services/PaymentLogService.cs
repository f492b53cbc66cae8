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
            join o  in _db.Orders        on tx.OrderId        equals o.Id  into og
            from o  in og.DefaultIfEmpty()
            join lo in _db.LicenseOrders on tx.LicenseOrderId equals lo.Id into log
            from lo in log.DefaultIfEmpty()
            join u  in _db.Users         on (o != null ? o.UserId : lo!.UserId) equals u.Id into ug
            from u  in ug.DefaultIfEmpty()
            select new { tx, o, lo, u };

        // Apply rule-status filter in SQL, so totalCount + page match the active tab.
        switch (status)
        {
            // A recovered transaction counts as a success whatever its Status. The Error predicate
            // below is the exact negation, so the two tabs split every row between them. IsError
            // in the row projection must use the same rule.
            case PaymentLogStatusFilter.Success:
                baseQuery = baseQuery.Where(x => x.tx.Status == "success" || x.tx.IsRecovered);
                break;
            case PaymentLogStatusFilter.Error:
                baseQuery = baseQuery.Where(x => x.tx.Status != "success" && !x.tx.IsRecovered);
                break;
        }

        // Stats — same filter applied, computed in SQL, never touch row payloads.
        var totalCount   = await baseQuery.CountAsync(ct);
        // This is layered on the tab filter. On the Error tab it matches nothing, so the success
        // count is 0. On the Success tab it matches every row.
        var successQuery = baseQuery.Where(x => x.tx.Status == "success" || x.tx.IsRecovered);
        var successCnt   = await successQuery.CountAsync(ct);
        // Casting to decimal? makes an empty set sum to null instead of throwing. The null then
        // becomes 0.
        var revenue      = await successQuery
            .SumAsync(x => (decimal?)x.tx.Amount, ct) ?? 0m;

        // Page slice — order by latest first.
        var results = await baseQuery
            .OrderByDescending(x => x.tx.TransactionDate)
            .Skip((page - 1) * PageSize).Take(PageSize)
            .Select(x => new PaymentLogRow
            {
                TransactionId      = x.tx.TransactionId,
                Type               = x.tx.LicenseOrderId != null ? "License" : "Order",
                Gateway            = x.tx.Gateway,
                Amount             = x.tx.Amount,
                Status             = x.tx.Status,
                IsError            = x.tx.Status != "success" && !x.tx.IsRecovered,
                TransactionDate    = x.tx.TransactionDate,
                OrderNumber        = x.tx.LicenseOrderId != null ? (int?)x.lo.LicenseOrderNumber : (int?)x.o.OrderNumber,
                UserName           = x.u.Name  ?? "—",
                UserEmail          = x.u.Email ?? "—",
                OrderStatus        = x.tx.LicenseOrderId != null ? (x.lo.Status ?? "—") : (x.o.Status ?? "—"),
                InvoiceId          = x.tx.LicenseOrderId != null ? null : x.o.InvoiceId,
                LicenseOrderId     = x.tx.LicenseOrderId,
                AuthCode           = x.tx.AuthCode,
                CardNumber         = x.tx.CardNumber,
                HashedCardNumber   = x.tx.HashedCardNumber,
                PaymentDate        = x.tx.PaymentDate,
                IsSigned           = x.tx.IsSigned,
                SignatureValue     = x.tx.IsSigned ? x.tx.SignatureValue : null,
                CallbackReceivedAt = x.tx.CallbackReceivedAt,
                ErrorMessage       = x.tx.ErrorMessage,
                CorrelationId      = x.tx.CorrelationId,
                IsRecovered        = x.tx.IsRecovered,
                RecoveredAt        = x.tx.RecoveredAt,
                RecoverySource     = x.tx.RecoverySource,
                RawCallbackData    = x.tx.RawCallbackData,
                Metadata           = x.tx.Metadata,
            })
            .ToListAsync(ct);

        // This is only valid because the success and error predicates are complements. With 120
        // matching rows and 90 successes, the error count is 30.
        var errorCnt = totalCount - successCnt;

        // Map status filter → bool? for the view radio selection
        bool? statusFilter = status switch
        {
            PaymentLogStatusFilter.Success => true,
            PaymentLogStatusFilter.Error   => false,
            _                              => null,
        };

        return new PaymentLogViewModel
        {
            Query       = string.IsNullOrEmpty(query) ? null : query,
            StatusFilter= statusFilter,
            Results     = results,
            TotalCount  = totalCount,
            SuccessCount= successCnt,
            ErrorCount  = errorCnt,
            Revenue     = revenue,
            Page        = page,
            PageSize    = PageSize,
        };
    }
}
