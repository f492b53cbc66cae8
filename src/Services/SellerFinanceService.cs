using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Read-side seller accounting + the settlement-request lifecycle.
///
/// Income is re-derived from orders at query time, so the dashboard row, the
/// statement and the exports always read the same figures.
/// </summary>
public class SellerFinanceService
{
    private readonly ShopDbContext _db;
    private readonly SettingsService _settings;
    private readonly SyberexMessenger _messenger;
    private readonly ILogger<SellerFinanceService> _logger;
    private readonly ShopOptions _shop;

    public SellerFinanceService(
        ShopDbContext db,
        SettingsService settings,
        SyberexMessenger messenger,
        IOptions<ShopOptions> shopOptions,
        ILogger<SellerFinanceService> logger)
    {
        _db = db;
        _settings = settings;
        _messenger = messenger;
        _logger = logger;
        _shop = shopOptions.Value;
    }

    // ------------------------------------------------------------------
    // The UTC window an admin's day filter maps to.
    // ------------------------------------------------------------------
    //
    // The contract is from-inclusive, to-exclusive (`fromUtc <= x < toUtc`):
    // the "to" day is included whole by moving its bound to the next day's start.
    public static (DateTime? FromUtc, DateTime? ToUtc) DayRangeToUtc(DateTime? fromLocal, DateTime? toLocal) =>
        (LocalDateTimeHelper.ToUtc(fromLocal?.Date), LocalDateTimeHelper.ToUtc(toLocal?.Date.AddDays(1)));

    // ------------------------------------------------------------------
    // Income
    // ------------------------------------------------------------------

    /// <summary>
    /// Orders that have been paid, optionally narrowed to a date range. The date is
    /// the payment moment rather than the order moment: the seller's money lands
    /// with the payment.
    ///
    /// Cancelled orders are left out.
    /// </summary>
    public async Task<IReadOnlyList<SellerIncomeRow>> GetIncomeAsync(
        DateTime? fromUtc, DateTime? toUtc, int? sellerId = null, CancellationToken ct = default)
    {
        var sellers = _db.Sellers.AsNoTracking();
        if (sellerId.HasValue) sellers = sellers.Where(s => s.Id == sellerId.Value);

        var sellerRows = await sellers
            .Select(s => new { s.Id, s.ShopName, s.OwnerName, s.Status, s.LogoUrl, s.Iban, s.Balance })
            .ToListAsync(ct);

        // One GROUP BY folds the orders, sales, commission, payout and credited
        // columns of every seller into a single query.
        var orders = IncomeOrders(fromUtc, toUtc);
        if (sellerId.HasValue) orders = orders.Where(s => s.SellerId == sellerId.Value);

        var sales = await orders
            .GroupBy(s => s.SellerId!.Value)
            .Select(g => new
            {
                SellerId = g.Key,
                Count = g.Count(),
                Sales = g.Sum(s => s.TotalAmount),
                Commission = g.Sum(s => s.CommissionAmount),
                Payout = g.Sum(s => s.PayoutAmount),
                Credited = g.Sum(s => s.SellerCredited ? s.PayoutAmount : 0m),
            })
            .ToDictionaryAsync(x => x.SellerId, ct);

        // Open and settled settlements per seller feed the requested and settled
        // columns; Balance itself is read live from the seller.
        var settlements = await _db.SellerSettlements
            .AsNoTracking()
            .Where(s => s.Status == SettlementStatus.Requested || s.Status == SettlementStatus.Settled)
            .Where(s => sellerId == null || s.SellerId == sellerId)
            .GroupBy(s => new { s.SellerId, s.Status })
            .Select(g => new { g.Key.SellerId, g.Key.Status, Amount = g.Sum(s => s.Amount), Count = g.Count() })
            .ToListAsync(ct);

        // Sellers with no paid orders in the window still get a row with zero income columns.
        // Sorting happens in memory after the merge: largest payout first, then larger balance,
        // then shop name.
        var rows = sellerRows.Select(s =>
        {
            // A seller with no matching orders has no dictionary entry, so sale stays null and the
            // income columns fall back to 0.
            sales.TryGetValue(s.Id, out var sale);
            // The grouping yields at most one entry per seller and status, so FirstOrDefault finds
            // the whole sum.
            var requested = settlements.FirstOrDefault(x => x.SellerId == s.Id && x.Status == SettlementStatus.Requested);
            var settled = settlements.FirstOrDefault(x => x.SellerId == s.Id && x.Status == SettlementStatus.Settled);

            return new SellerIncomeRow
            {
                SellerId = s.Id,
                ShopName = s.ShopName,
                OwnerName = s.OwnerName,
                Status = s.Status,
                LogoUrl = s.LogoUrl,
                Iban = s.Iban,
                OrderCount = sale?.Count ?? 0,
                SalesAmount = sale?.Sales ?? 0m,
                CommissionAmount = sale?.Commission ?? 0m,
                PayoutAmount = sale?.Payout ?? 0m,
                CreditedAmount = sale?.Credited ?? 0m,
                Balance = s.Balance,
                RequestedAmount = requested?.Amount ?? 0m,
                RequestedCount = requested?.Count ?? 0,
                SettledAmount = settled?.Amount ?? 0m,
                SettledCount = settled?.Count ?? 0,
            };
        }).OrderByDescending(r => r.PayoutAmount).ThenByDescending(r => r.Balance).ThenBy(r => r.ShopName).ToList();

        return rows;
    }

    /// <summary>
    /// Single seller row, computed the same way as the full income report.
    /// </summary>
    public async Task<SellerIncomeRow> GetSellerIncomeAsync(
        int sellerId, DateTime? fromUtc = null, DateTime? toUtc = null, CancellationToken ct = default)
    {
        var rows = await GetIncomeAsync(fromUtc, toUtc, sellerId, ct);
        // The seller filter leaves at most one row in the list.
        return rows.FirstOrDefault()!;
    }

    public async Task<(IReadOnlyList<SellerOrderIncomeRow> Rows, int Total)> GetOrdersAsync(
        int sellerId, DateTime? fromUtc, DateTime? toUtc, int page, int pageSize, CancellationToken ct = default)
    {
        var query = IncomeOrders(fromUtc, toUtc).Where(s => s.SellerId == sellerId);

        var total = await query.CountAsync(ct);

        // The Id tie-break keeps paging stable when several orders share the same PaidUtc.
        var rows = await query
            .OrderByDescending(s => s.Order.PaidUtc)
            .ThenByDescending(s => s.Id)
            .Skip((Math.Max(1, page) - 1) * pageSize)
            .Take(pageSize)
            .Select(s => new SellerOrderIncomeRow
            {
                SellerOrderId = s.Id,
                OrderId = s.OrderId,
                OrderNumber = s.Order.OrderNumber,
                PaidUtc = s.Order.PaidUtc!.Value,
                ItemCount = s.Items.Sum(i => i.Quantity),
                TotalAmount = s.TotalAmount,
                CommissionAmount = s.CommissionAmount,
                PayoutAmount = s.PayoutAmount,
                Status = s.Status,
                Credited = s.SellerCredited,
                ReceivedUtc = s.ReceivedUtc,
            })
            .ToListAsync(ct);

        return (rows, total);
    }

    private IQueryable<SellerOrder> IncomeOrders(DateTime? fromUtc, DateTime? toUtc)
    {
        // Rows without a seller are dropped here, which the GroupBy on SellerId!.Value in
        // GetIncomeAsync depends on.
        var q = _db.SellerOrders.AsNoTracking()
            .Where(s => s.SellerId != null
                     && s.Order.PaidUtc != null
                     && s.Status != SellerOrderStatus.Cancelled);
        // Together with the next line this is the half-open window from DayRangeToUtc; a one-day
        // filter covers exactly 24 local hours.
        if (fromUtc.HasValue) q = q.Where(s => s.Order.PaidUtc >= fromUtc.Value);
        if (toUtc.HasValue) q = q.Where(s => s.Order.PaidUtc < toUtc.Value);
        return q;
    }

    // ------------------------------------------------------------------
    // Settlements
    // ------------------------------------------------------------------

    public async Task<(IReadOnlyList<SettlementRow> Rows, int Total, decimal SumShown)> SearchSettlementsAsync(
        int? sellerId, SettlementStatus? status = null, int page = 1, int pageSize = 50, CancellationToken ct = default)
    {
        var q = _db.SellerSettlements.AsNoTracking();
        if (sellerId.HasValue) q = q.Where(s => s.SellerId == sellerId.Value);
        if (status.HasValue) q = q.Where(s => s.Status == status.Value);

        var total = await q.CountAsync(ct);
        // The nullable cast makes an empty match sum to 0. Total and sum cover every matching row,
        // not just the page shown.
        var sum = await q.SumAsync(s => (decimal?)s.Amount, ct) ?? 0m;

        // The queue view reads oldest first. Elsewhere, requests awaiting action
        // float above closed ones, and each group reads newest first.
        var ordered = status == SettlementStatus.Requested
            ? q.OrderBy(s => s.Id)
            : q.OrderBy(s => s.Status == SettlementStatus.Requested ? 0 : 1).ThenByDescending(s => s.Id);

        var rows = await ordered
            .Skip((Math.Max(1, page) - 1) * pageSize)
            .Take(pageSize)
            .Select(ToRow)
            .ToListAsync(ct);

        return (rows, total, sum);
    }

    public Task<int> GetRequestedCountAsync(CancellationToken ct = default) =>
        _db.SellerSettlements.AsNoTracking().CountAsync(s => s.Status == SettlementStatus.Requested, ct);

    /// <summary>
    /// Kept as an expression so EF Core turns it into the SQL projection, joining Seller and its
    /// User for the name and phone.
    /// </summary>
    private static readonly Expression<Func<SellerSettlement, SettlementRow>> ToRow = s => new SettlementRow
    {
        Id = s.Id,
        SellerId = s.SellerId,
        ShopName = s.Seller.ShopName,
        SellerPhone = s.Seller.User.Phone,
        Amount = s.Amount,
        Status = s.Status,
        Iban = s.Iban,
        RequestedByAdmin = s.RequestedByAdmin,
        RequestNote = s.RequestNote,
        CreatedUtc = s.CreatedUtc,
        BankTrackingCode = s.BankTrackingCode,
        SettledDate = s.SettledDate,
        AdminNote = s.AdminNote,
        ProcessedUtc = s.ProcessedUtc,
    };

    /// <summary>
    /// Seller requests from their panel; admin requests from the management area.
    /// The requested amount is drawn from the seller's balance at once; a rejection
    /// or cancellation gives it back.
    /// </summary>
    public async Task<(SellerSettlement? Settlement, string? Error)> RequestAsync(
        int sellerId, decimal amount, string? note, int requestedByUserId, bool byAdmin = false,
        CancellationToken ct = default)
    {
        // Zero and negative amounts are refused before any database work.
        if (amount <= 0) return (null, "مبلغ تسویه را وارد کنید.");

        var seller = await _db.Sellers.AsNoTracking()
            .Where(s => s.Id == sellerId)
            .Select(s => new { s.Id, s.ShopName, s.Iban, s.Balance })
            .FirstOrDefaultAsync(ct);

        if (seller == null) return (null, "فروشنده پیدا نشد.");
        // Admin requests may go ahead without an IBAN; seller requests may not.
        if (!byAdmin && string.IsNullOrWhiteSpace(seller.Iban))
            return (null, "برای درخواست تسویه ابتدا شمارهٔ شبا را در «ویرایش اطلاعات فروشگاه» ثبت کنید.");

        // The debit and the new settlement row commit together. If SaveChanges throws, the
        // transaction is disposed uncommitted and the debit rolls back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The balance is drawn down in a single conditional UPDATE, so two
        // concurrent requests cannot both spend the same balance.
        var debited = await _db.Sellers
            .Where(s => s.Id == sellerId && s.Balance >= amount)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Balance, x => x.Balance - amount), ct);

        // Zero rows means the balance was below the amount when the UPDATE ran; the balance read
        // above is not used for this check.
        if (debited == 0)
        {
            await tx.RollbackAsync(ct);
            return (null, "مبلغ درخواستی از موجودی قابل تسویه بیشتر است.");
        }

        // The IBAN is copied onto the request as it stood when the request was made.
        var settlement = new SellerSettlement
        {
            SellerId = sellerId,
            Amount = amount,
            Status = SettlementStatus.Requested,
            Iban = seller.Iban,
            RequestedByAdmin = byAdmin,
            RequestedByUserId = requestedByUserId,
            RequestNote = Clip(note, 500),
        };
        _db.SellerSettlements.Add(settlement);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Only seller-made requests alert support, and only after the commit.
        if (!byAdmin)
            await NotifySupportOfRequestAsync(seller.ShopName, amount, ct);

        return (settlement, null);
    }

    /// <summary>
    /// Support marks a request as paid. The bank trace code is mandatory because it
    /// is the seller's proof that the withdrawal happened.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SettleAsync(
        long settlementId, string bankTrackingCode, DateTime? settledDate, string? note, int adminUserId,
        CancellationToken ct = default)
    {
        var code = bankTrackingCode?.Trim();
        if (string.IsNullOrEmpty(code)) return (false, "کد پیگیری بانکی را وارد کنید.");
        if (code.Length > 100) return (false, "کد پیگیری بانکی بیش از حد طولانی است.");
        if (settledDate is null) return (false, "تاریخ واریز را انتخاب کنید.");

        // Date-only column; normalise to the start of the day so the
        // shamsi display is stable regardless of what time the picker posts.
        var date = settledDate.Value.Date;
        // Compared with the server's local date, so a payment dated tomorrow is refused.
        if (date > DateTime.Now.Date) return (false, "تاریخ واریز نمی‌تواند بعد از امروز باشد.");

        var adminNote = Clip(note, 500);

        // Claimed with an UPDATE that only matches a row still sitting in
        // Requested, so two admins cannot both settle the same request.
        //
        // No money moves here: the debit was taken once, at RequestAsync.
        var now = DateTime.UtcNow;
        var claimed = await _db.SellerSettlements
            .Where(s => s.Id == settlementId && s.Status == SettlementStatus.Requested)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.Status, SettlementStatus.Settled)
                .SetProperty(x => x.BankTrackingCode, code)
                .SetProperty(x => x.SettledDate, date)
                .SetProperty(x => x.AdminNote, adminNote)
                .SetProperty(x => x.ProcessedByUserId, adminUserId)
                .SetProperty(x => x.ProcessedUtc, now), ct);

        // Zero means the id is unknown or the request has already left Requested; nothing was
        // changed.
        if (claimed == 0) return (false, "این درخواست پیدا نشد یا قبلاً بررسی شده است.");

        // The SMS reads the row after the update, so it shows the stored code and date.
        await NotifySellerAsync(settlementId, ct);
        return (true, null);
    }

    public Task<(bool Ok, string? Error)> RejectAsync(long settlementId, string reason, int adminUserId, CancellationToken ct = default)
        => CloseAsync(settlementId, null, SettlementStatus.Rejected, reason, adminUserId, ct);

    public Task<(bool Ok, string? Error)> CancelAsync(long settlementId, int sellerId, int userId, CancellationToken ct = default)
        => CloseAsync(settlementId, sellerId, SettlementStatus.Cancelled, null, userId, ct);

    // sellerId is set only on the seller-side cancel path, so a seller can never
    // close another seller's request. The re-credit uses the amount read inside
    // the transaction.
    private async Task<(bool Ok, string? Error)> CloseAsync(
        long settlementId, int? sellerId, SettlementStatus status, string? note, int userId, CancellationToken ct)
    {
        var adminNote = Clip(note, 500);
        var now = DateTime.UtcNow;

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // On the seller cancel path, a request belonging to another seller reads as not found.
        var settlement = await _db.SellerSettlements
            .AsNoTracking()
            .Where(s => s.Id == settlementId && (sellerId == null || s.SellerId == sellerId))
            .Select(s => new { s.SellerId, s.Amount })
            .FirstOrDefaultAsync(ct);

        // The UPDATE only matches a row still sitting in Requested, so of two
        // concurrent closes only one gets through and only one credit lands.
        var flipped = settlement == null ? 0 : await _db.SellerSettlements
            .Where(s => s.Id == settlementId && s.Status == SettlementStatus.Requested)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.Status, status)
                .SetProperty(x => x.AdminNote, adminNote)
                .SetProperty(x => x.ProcessedByUserId, userId)
                .SetProperty(x => x.ProcessedUtc, now), ct);

        // Both a missing row and a lost race end here, and the rollback leaves the balance
        // untouched.
        if (flipped == 0)
        {
            await tx.RollbackAsync(ct);
            return (false, "این درخواست پیدا نشد یا قبلاً بررسی شده است.");
        }

        // The credit goes to the seller on the settlement row, for the amount read above, so a
        // cancel or rejection restores exactly what RequestAsync took.
        await _db.Sellers
            .Where(s => s.Id == settlement!.SellerId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Balance, x => x.Balance + settlement!.Amount), ct);

        await tx.CommitAsync(ct);

        // Only rejections message the seller; a cancel sends nothing.
        if (status == SettlementStatus.Rejected) await NotifySellerAsync(settlementId, ct);

        return (true, null);
    }

    private async Task NotifySellerAsync(long settlementId, CancellationToken ct)
    {
        // This is outside the transaction on purpose: a lost SMS must not undo a settlement.
        try
        {
            var s = await _db.SellerSettlements
                .AsNoTracking()
                .Where(x => x.Id == settlementId)
                .Select(x => new
                {
                    x.Amount, x.Status, x.BankTrackingCode, x.SettledDate, x.AdminNote,
                    ShopName = x.Seller.ShopName,
                    Phone = x.Seller.User.Phone,
                })
                .FirstOrDefaultAsync(ct);

            // No phone on the seller's user means no message, with nothing logged.
            if (s is null || string.IsNullOrWhiteSpace(s.Phone)) return;

            var siteName = await _settings.GetAsync("Site:Name", _shop.SiteName, ct);
            // The trailing slash is trimmed so the link never holds a double slash.
            var panel = _shop.BaseUrl.TrimEnd('/') + "/Seller/Finance";
            // Settled gets the payment text; any other status gets the rejection text, since only
            // those two statuses call this method.
            var body = s.Status == SettlementStatus.Settled
                ? $"تسویه‌حساب فروشگاه «{s.ShopName}» در {siteName} انجام شد ✅\n\n" +
                  $"مبلغ: {s.Amount:N0} تومان\n" +
                  $"تاریخ واریز: {JalaliDate.ToJalaliDate(s.SettledDate)}\n" +
                  $"کد پیگیری بانکی: {s.BankTrackingCode}\n\n{panel}"
                : $"درخواست تسویهٔ {s.Amount:N0} تومانی فروشگاه «{s.ShopName}» در {siteName} رد شد و " +
                  $"مبلغ به موجودی قابل تسویه برگشت.\n\nدلیل: {s.AdminNote ?? "نامشخص"}\n\n{panel}";

            _messenger.Enqueue(s.Phone, body);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Sending settlement notification for {SettlementId} failed", settlementId);
        }
    }

    // A new seller request is sent to the support phone from the site settings;
    // without one configured, nothing is sent.
    private async Task NotifySupportOfRequestAsync(string shopName, decimal amount, CancellationToken ct)
    {
        try
        {
            var supportPhone = SyberexMessenger.NormalizeMobile(await _settings.GetAsync("Site:SupportPhone", ct));
            if (supportPhone == null) return;

            var siteName = await _settings.GetAsync("Site:Name", _shop.SiteName, ct);
            var body = $"درخواست تسویهٔ جدید در {siteName}\n\n" +
                       $"فروشگاه: {shopName}\n" +
                       $"مبلغ: {amount:N0} تومان\n\n" +
                       $"{_shop.BaseUrl.TrimEnd('/')}/Admin/Settlements";

            _messenger.Enqueue(supportPhone, body);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Sending settlement request notification for {ShopName} failed", shopName);
        }
    }

    /// <summary>
    /// Trims and caps the text. Blank or whitespace-only input becomes null. A 600-character note
    /// keeps its first 500 characters.
    /// </summary>
    private static string? Clip(string? value, int max)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        return v.Length <= max ? v : v[..max];
    }
}
