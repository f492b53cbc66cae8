/*
 * Sells licenses. It lists the active plans and records an order priced from a plan. When
 * IssueForPaidOrderAsync is called for that order, it turns the order into a key through
 * LicenseKeyFactory, storing the key on the order and in a new IssuedLicense row. An admin can
 * also issue a key directly, list the newest 300 orders or licenses, and revoke a license. Once a
 * key is saved, a message with the key is queued through SyberexMessenger to the customer's phone.
 * Validation failures come back as an error string in the returned tuple.
 */
using Microsoft.EntityFrameworkCore;

using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

/// <summary>فروش لایسنس: پلن، سفارش، صدور خودکار کلید پس از پرداخت.</summary>
public class LicenseSalesService
{
    private readonly ShopDbContext byi;
    private readonly LicenseKeyFactory byj;
    private readonly SyberexMessenger byk;
    private readonly SettingsService byl;
    private readonly Microsoft.Extensions.Options.IOptions<ShopOptions> bym;
    private readonly Microsoft.Extensions.Logging.ILogger<LicenseSalesService> byn;

    public LicenseSalesService(ShopDbContext db, LicenseKeyFactory keyFactory,
        SyberexMessenger messenger, SettingsService settings,
        Microsoft.Extensions.Options.IOptions<ShopOptions> shopOptions,
        Microsoft.Extensions.Logging.ILogger<LicenseSalesService> logger)
    {
        byi = db;
        byj = keyFactory;
        byk = messenger;
        byl = settings;
        bym = shopOptions;
        byn = logger;
    }

    /// <summary>
    /// Inactive plans are left out. Plans are sorted by SortOrder, and plans with the same
    /// SortOrder are sorted by shorter duration first.
    /// </summary>
    public Task<List<LicensePlan>> GetPlansAsync(CancellationToken ct = default) =>
        byi.LicensePlans.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Days)
            .ToListAsync(ct);

    /// <summary>سفارش لایسنس. نال در Item1 یعنی خطا.</summary>
    public async Task<(LicenseOrder? Order, string? Error)> CreateOrderAsync(
        int? userId, int planId, string domain, string customerName, string customerPhone,
        CancellationToken ct = default)
    {
        // An unknown id and an inactive plan both give the same error, so a plan can be withdrawn
        // from sale just by clearing IsActive.
        var plan = await byi.LicensePlans.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == planId && p.IsActive, ct);
        if (plan == null)
        {
            return (null, "پلن انتخابی معتبر نیست.");
        }

        var normalizedDomain = LicenseKeyFactory.NormalizeDomain(domain);
        // This rejects input that normalizes to nothing or to a single label with no dot, such as
        // "localhost".
        if (string.IsNullOrWhiteSpace(normalizedDomain) || !normalizedDomain.Contains('.'))
        {
            return (null, "دامنهٔ سایت را درست وارد کنید (مثال: myshop.ir).");
        }

        // Days and price are copied from the plan at this moment, so a later price change on the
        // plan does not alter an order that already exists.
        var order = new LicenseOrder
        {
            UserId = userId,
            PlanId = plan.Id,
            Domain = normalizedDomain,
            CustomerName = customerName?.Trim() ?? string.Empty,
            CustomerPhone = customerPhone?.Trim() ?? string.Empty,
            Days = plan.Days,
            Amount = plan.PriceToman,
            Status = LicenseOrderStatus.AwaitingPayment
        };
        byi.LicenseOrders.Add(order);
        // Saving here gives the order its database Id, which the caller needs to send the buyer to
        // payment.
        await byi.SaveChangesAsync(ct);
        return (order, null);
    }

    /// <summary>صدور کلید برای سفارش پرداخت‌شده.</summary>
    public async Task<(bool Ok, string? Key, string? Error)> IssueForPaidOrderAsync(long licenseOrderId, CancellationToken ct = default)
    {
        var order = await byi.LicenseOrders.Include(o => o.Plan)
            .FirstOrDefaultAsync(o => o.Id == licenseOrderId, ct);
        if (order == null)
        {
            return (false, null, "سفارش لایسنس یافت نشد.");
        }
        // This makes repeated calls for the same paid order return the stored key instead of
        // minting a second key and a duplicate IssuedLicense row. An order marked Paid but with no
        // key is still issued one.
        if (order.Status == LicenseOrderStatus.Paid && !string.IsNullOrEmpty(order.LicenseKey))
        {
            return (true, order.LicenseKey, null);
        }

        // Plan.Title is reachable here only because the query above includes Plan.
        var key = byj.Issue(order.Domain, order.Days, order.CustomerName, order.Plan.Title);
        order.Status = LicenseOrderStatus.Paid;
        order.PaidUtc = DateTime.UtcNow;
        order.LicenseKey = key;

        // Expiry counts from issue time, not from order time; for example, a 30-day plan paid now
        // expires 30 days from now.
        byi.IssuedLicenses.Add(new IssuedLicense
        {
            Key = key,
            Domain = order.Domain,
            CustomerPhone = order.CustomerPhone,
            Days = order.Days,
            ExpiresUtc = DateTime.UtcNow.AddDays(order.Days),
            OrderId = order.Id,
            Note = order.Plan.Title
        });
        // The key and order state are committed before any messaging, so a failure while sending
        // cannot lose an issued key.
        await byi.SaveChangesAsync(ct);

        // ارسال کلید به خریدار در پس‌زمینه — خطای پیامک نباید گام بعدی را بشکند.
        try
        {
            // The setting falls back to the configured SiteName. Errors here or in Enqueue are
            // logged and swallowed so the caller still receives the key, but cancellation still
            // propagates.
            var shopName = await byl.GetAsync("Site:Name", bym.Value.SiteName, ct);
            if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
            {
                byk.Enqueue(order.CustomerPhone,
                    SyberexMessenger.BuildLicenseMessage(shopName, order.Domain, order.Days, key));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            byn.LogError(ex, "Sending license key for order {OrderId} failed", order.Id);
        }
        return (true, key, null);
    }

    /// <summary>صدور دستیِ لایسنس (مدیر).</summary>
    public async Task<(bool Ok, string? Key, string? Error)> IssueManuallyAsync(
        string domain, int days, string? owner, string? phone, string? note,
        CancellationToken ct = default)
    {
        // Manual issuing is refused when the key factory reports it cannot issue keys on this
        // installation.
        if (!byj.CanIssue)
        {
            return (false, null, "این نصب سرور لایسنس نیست و اجازهٔ صدور کلید ندارد.");
        }
        var normalizedDomain = LicenseKeyFactory.NormalizeDomain(domain);
        if (days <= 0)
        {
            return (false, null, "مدت اعتبار باید بیشتر از صفر روز باشد.");
        }
        // When no note is given, a fixed default label is used both in the key and in the stored
        // Note.
        var key = byj.Issue(normalizedDomain, days, owner, note ?? "صدور دستی");
        byi.IssuedLicenses.Add(new IssuedLicense
        {
            Key = key,
            Domain = normalizedDomain,
            CustomerPhone = phone?.Trim(),
            Days = days,
            ExpiresUtc = DateTime.UtcNow.AddDays(days),
            Note = note?.Trim() ?? "صدور دستی"
        });
        await byi.SaveChangesAsync(ct);
        if (!string.IsNullOrWhiteSpace(phone))
        {
            var shopName = await byl.GetAsync("Site:Name", bym.Value.SiteName, ct);
            byk.Enqueue(phone, SyberexMessenger.BuildLicenseMessage(shopName, normalizedDomain, days, key));
        }
        return (true, key, null);
    }

    public Task<List<IssuedLicense>> GetIssuedAsync(CancellationToken ct = default) =>
        byi.IssuedLicenses.AsNoTracking().OrderByDescending(l => l.Id).Take(300).ToListAsync(ct);

    public Task<List<LicenseOrder>> GetOrdersAsync(CancellationToken ct = default) =>
        byi.LicenseOrders.AsNoTracking().Include(o => o.Plan)
            .OrderByDescending(o => o.Id).Take(300).ToListAsync(ct);

    /// <summary>
    /// ExecuteUpdateAsync sends one UPDATE straight to the database without loading or tracking the
    /// entity. The method returns true only when the database reports at least one affected row.
    /// </summary>
    public async Task<bool> RevokeAsync(long id, CancellationToken ct = default)
    {
        var affected = await byi.IssuedLicenses.Where(l => l.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.IsRevoked, true), ct);
        return affected > 0;
    }
}
