/*
 * Serves the license lock page and the admin license shop. Anonymous visitors see the license
 * state for the request's host and can post a key; success redirects home, failure back to the
 * lock page. Admins buy plans only when this install is the license server; otherwise Plans
 * redirects away or shows a fallback view. Buy creates an order and hands off to Order. Order
 * shows payment gateways while payment is awaited, and a receipt once the order is paid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

public class LicenseController : ShopControllerBase
{
    private readonly ShopDbContext _db;
    private readonly LicenseService _license;
    private readonly LicenseSalesService _sales;
    private readonly SettingsService _settings;
    private readonly PaymentService _payments;

    public LicenseController(
        ShopDbContext db,
        LicenseService license,
        LicenseSalesService sales,
        SettingsService settings,
        PaymentService payments)
    {
        _db = db;
        _license = license;
        _sales = sales;
        _settings = settings;
        _payments = payments;
    }

    #region صفحه‌ی قفل
    /// <summary>
    /// صفحه‌ی قفل نصب: لایسنس‌ها در سرویس جانبی صادر می‌شوند. مدیر این
    /// دامنه لایسنس خود را می‌چسباند؛ در غیر این صورت دکمه‌ی «خرید لایسنس»
    /// او را به سرویس دهنده می‌برد.
    /// </summary>
    [AllowAnonymous]
    public async Task<IActionResult> Required(CancellationToken ct)
    {
        // Request.Host.Host is the host name without the port, so the state lookup and activation
        // are keyed by domain alone.
        ViewBag.State = await _license.GetStateAsync(Request.Host.Host, ct);
        ViewBag.ServerUrl = _license.ServerUrl;
        ViewBag.Domain = Request.Host.Host;
        return View();
    }

    [AllowAnonymous, HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Activate(string key, CancellationToken ct)
    {
        // A missing key is sent as an empty string rather than null. The outcome arrives as a flag
        // plus an error message used on failure.
        var (ok, error) = await _license.ActivateAsync(_settings, key ?? "", Request.Host.Host, ct);
        if (ok) Success("لایسنس فعال شد.");
        else Error(error);

        return ok ? RedirectToAction("Index", "Home") : RedirectToAction("Required");
    }
    #endregion

    #region خرید لایسنس (ادمین)

    [Authorize(Policy = "Admin")]
    public async Task<IActionResult> Plans(CancellationToken ct)
    {
        if (!_license.IsLicenseServer)
        {
            // A null URL means there is nowhere to redirect. The fallback view then gets the
            // server URL and whether it points back at this same install.
            var redirect = _license.GetPlansUrl(RequestBaseUrl);
            if (redirect is not null)
                return Redirect(redirect);

            ViewBag.ServerUrl = _license.ServerUrl;
            ViewBag.PointsToSelf = _license.PointsToSelf(RequestBaseUrl);
            return View("NotLicenseServer");
        }

        ViewBag.Plans = await _sales.GetPlansAsync(ct);
        return View();
    }

    [Authorize(Policy = "Admin"), HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Buy(int planId, string domain, string customerName, CancellationToken ct)
    {
        // Outside server mode this post answers 404 instead of creating an order.
        if (!_license.IsLicenseServer) return NotFound();

        // The customer name falls back to the identity name, then to "". The phone falls back to a
        // database lookup of the current user's phone, then to "". A null order signals failure,
        // with the reason in error.
        var (order, error) = await _sales.CreateOrderAsync(
            CurrentUserId,
            planId,
            domain,
            customerName ?? User.Identity?.Name ?? "",
            CurrentUserPhone ?? await _db.Users.AsNoTracking().Where(u => u.Id == CurrentUserId).Select(u => u.Phone)
                              .FirstOrDefaultAsync(ct) ?? "",
            ct);

        if (order is null)
        {
            Error(error);
            return RedirectToAction("Plans");
        }

        return RedirectToAction(nameof(Order), new { id = order.Id });
    }

    /// <summary>صفحه‌ی پرداخت سفارش لایسنس و کلید صادر شده.</summary>
    [Authorize(Policy = "Admin")]
    public async Task<IActionResult> Order(long id, string result, CancellationToken ct)
    {
        var order = await _db.LicenseOrders.AsNoTracking().Include(o => o.Plan)
                             .FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null) return NotFound();
        // Only the order's owner, or a caller for whom IsAdmin holds, may view it; anyone else
        // gets Forbid.
        if (order.UserId != CurrentUserId && !IsAdmin) return Forbid();

        ViewBag.PaymentResult = result;
        // Gateways are fetched for the order amount only in AwaitingPayment; any other status gets
        // an empty list.
        ViewBag.Gateways = order.Status == LicenseOrderStatus.AwaitingPayment
            ? await _payments.GetGatewayOptionsAsync(order.Amount, ct)
            : new List<GatewayOption>();

        if (order.Status == LicenseOrderStatus.Paid)
        {
            // Takes the successful transaction with the highest Id for this order. When there is
            // none, the receipt's ref id, masked card and gateway title become null.
            var app = await _db.PaymentTransactions.AsNoTracking()
                               .Where(t => t.LicenseOrderId == order.Id && t.IsSuccessful)
                               .OrderByDescending(t => t.Id)
                               .Select(t => new { t.Gateway, t.RefId, t.Message })
                               .FirstOrDefaultAsync(ct);

            // The final flag is true only when the result query value is exactly "success".
            ViewBag.Receipt = new PaymentReceiptModel(
                order.Amount, order.Id.ToString(), order.PaidUtc,
                app?.RefId, $"لایسنس {order.Plan.Title}",
                PaymentReceiptModel.ExtractMaskedCard(app?.Message),
                app is null ? null : PaymentLogRow.GatewayTitle(app.Gateway),
                $"کلید لایسنس دامنه‌ی {order.Domain} صادر شد",
                "مشاهده‌ی کلید لایسنس", "#license-key", null, null, result == "success");
        }

        return View(order);
    }

    /// <summary>لایسنس‌های خرید‌شده‌ی ادمین، با کلید قابل کپی.</summary>
    [Authorize(Policy = "Admin")]
    public async Task<IActionResult> MyLicenses(CancellationToken ct)
    {
        // Filters on CurrentUserId, so even admins see only their own orders, newest first.
        var orders = await _db.LicenseOrders.AsNoTracking().Include(o => o.Plan)
                              .Where(o => o.UserId == CurrentUserId)
                              .OrderByDescending(o => o.Id)
                              .ToListAsync(ct);
        return View(orders);
    }
    #endregion
}
