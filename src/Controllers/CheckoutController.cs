/*
 * Builds the checkout page from the cart, the user's addresses, active delivery windows and a
 * range of delivery dates, then places the order. It reads the coupon from the session key that
 * CartController writes. Placing an order hands the cart and that coupon to OrderService. On
 * success it clears the coupon and redirects to payment; on failure it redirects back to this page
 * with an error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

[Authorize]
public class CheckoutController : ShopControllerBase
{
    private readonly ShopDbContext db;
    private readonly CartService cart;
    private readonly OrderService orders;
    private readonly PaymentService payments;
    private readonly SettingsService settings;
    /// <summary>
    /// Shared with CartController, so the coupon applied on the cart page is applied here as well.
    /// </summary>
    private const string CouponSessionKey = "cart-coupon";

    public CheckoutController(ShopDbContext db, CartService cart, OrderService orders,
        PaymentService payments, SettingsService settings)
    {
        this.db = db;
        this.cart = cart;
        this.orders = orders;
        this.payments = payments;
        this.settings = settings;
    }

    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var userId = CurrentUserId!.Value;
        var cartVm = await cart.GetAsync(userId, HttpContext.Session.GetString(CouponSessionKey), ct);
        // An empty cart, or any item below its minimum, sends the customer back to the cart page
        // before checkout can start.
        if (cartVm.IsEmpty || cartVm.BelowMinimum.Count > 0) return RedirectToAction("Index", "Cart");

        // Addresses are sorted with the default first and then by descending Id.
        var addresses = await db.Addresses.AsNoTracking().Where(a => a.UserId == userId)
            .OrderByDescending(a => a.IsDefault).ThenByDescending(a => a.Id).ToListAsync(ct);

        var windows = await db.DeliveryWindows.AsNoTracking().Where(w => w.IsActive)
            .OrderBy(w => w.SortOrder).ToListAsync(ct);

        var daysAhead = await settings.GetIntAsync("Shipping:DeliveryDaysAhead", 7, ct);
        // The first offered day is at least tomorrow and is pushed out by the slowest item:
        // MaxDeliveryDays 3 gives today+3, and 0 gives today+1.
        var firstDay = DateTime.Today.AddDays(Math.Max(1, cartVm.MaxDeliveryDays));
        // With the default of 7, the dates run from firstDay to firstDay+6; a setting of 0 or less
        // still yields one date.
        var dates = Enumerable.Range(0, Math.Max(1, daysAhead)).Select(i => firstDay.AddDays(i)).ToList();

        var vm = new CheckoutViewModel
        {
            Cart = cartVm,
            Addresses = addresses,
            SelectedAddressId = addresses.FirstOrDefault(a => a.IsDefault)?.Id ?? addresses.FirstOrDefault()?.Id,
            DeliveryWindows = windows,
            DeliveryDates = dates,
            Gateways = await payments.GetGatewayOptionsAsync(cartVm.Total, ct)
        };

        return View(vm);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Place(int addressId, DateTime? deliveryDate, int? deliveryWindowId,
        string? note, PaymentGateway? gateway, CancellationToken ct)
    {
        var coupon = HttpContext.Session.GetString(CouponSessionKey);
        // The coupon is taken from the session as it stands at placement time.
        var (order, error) = await orders.CreateFromCartAsync(CurrentUserId!.Value,
            new CreateOrderRequest(addressId, deliveryDate, deliveryWindowId, coupon, note), ct);

        if (order == null)
        {
            Error(error!);
            return RedirectToAction(nameof(Index));
        }

        // The coupon is removed only after an order exists, so a failed placement keeps it for the
        // next attempt.
        HttpContext.Session.Remove(CouponSessionKey);

        // No explicit gateway -> show the gateway selection page instead of
        // bouncing the customer with a hidden default.
        return gateway is null
            ? RedirectToAction("Start", "Pay", new { id = order.Id })
            : RedirectToAction("Pay", "Pay", new { id = order.Id, gateway });
    }
}
