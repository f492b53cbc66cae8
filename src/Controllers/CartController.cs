/*
 * Serves the signed-in user's cart: listing it, adding items, changing quantities, removing lines
 * and entering a coupon, with every cart operation delegated to CartService and keyed by the
 * current user id. The chosen coupon lives in session under a key that checkout also reads, so a
 * code accepted here carries into order placement. Add answers AJAX callers with JSON and other
 * callers with a flash message and a redirect.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

[Authorize]
public class CartController : ShopControllerBase
{
    private readonly CartService cart;
    /// <summary>
    /// Must match the key CheckoutController reads, or the applied coupon would not reach order
    /// placement.
    /// </summary>
    private const string CouponSessionKey = "cart-coupon";

    public CartController(CartService cart) => this.cart = cart;

    // Entered coupon is kept in session, so checkout can apply it as well.
    private string? Coupon
    {
        get => HttpContext.Session.GetString(CouponSessionKey);
        set
        {
            // An empty or null value deletes the session entry instead of storing an empty string,
            // so the getter returns null afterwards.
            if (string.IsNullOrEmpty(value)) HttpContext.Session.Remove(CouponSessionKey);
            else HttpContext.Session.SetString(CouponSessionKey, value);
        }
    }

    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var vm = await cart.GetAsync(CurrentUserId!.Value, Coupon, ct);
        // A stored code that no longer qualifies should not linger forever.
        if (vm.CouponCode == null && Coupon != null && vm.CouponError != null) Coupon = null;
        return View(vm);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Add(int productId, int? variantId, int quantity = 1, string? returnUrl = null, CancellationToken ct = default)
    {
        var (success, error) = await cart.AddAsync(CurrentUserId!.Value, productId, variantId, quantity, ct);

        if (IsAjax)
        {
            var count = await cart.CountAsync(CurrentUserId!.Value, ct);
            // The count is fetched whether or not the add succeeded, but it is returned only in
            // the success payload.
            return success ? Ok(new { ok = true, count }) : BadRequest(new { ok = false, error });
        }

        if (!success) Error(error!);
        else Success("کالا به سبد خرید اضافه شد.");

        // Only local URLs are followed, so a returnUrl pointing to another site falls back to the
        // cart page.
        return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/Cart");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Update(int id, int quantity, CancellationToken ct)
    {
        var (ok, error) = await cart.SetQuantityAsync(CurrentUserId!.Value, id, quantity, ct);
        if (!ok) Error(error!);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Remove(int id, CancellationToken ct)
    {
        await cart.RemoveAsync(CurrentUserId!.Value, id, ct);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ApplyCoupon(string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            Coupon = null;
            return RedirectToAction(nameof(Index));
        }

        // The cart is loaded without any coupon, so the subtotal passed to validation is the
        // undiscounted amount.
        var cartVm = await cart.GetAsync(CurrentUserId!.Value, null, ct);
        var (ok, _, error) = await cart.ValidateCouponAsync(code, CurrentUserId!.Value, cartVm.SubTotal, ct);
        if (!ok)
        {
            Coupon = null;
            Error(error!);
        }
        else
        {
            // The stored code is trimmed and upper-cased, so " spring " and "SPRING" end up as the
            // same session value.
            Coupon = code.Trim().ToUpperInvariant();
            Success("کد تخفیف اعمال شد.");
        }
        return RedirectToAction(nameof(Index));
    }

    // Header cart badge — polled with AJAX.
    [AllowAnonymous]
    [HttpGet]
    public async Task<IActionResult> Count(CancellationToken ct)
    {
        // Anonymous visitors get a count of 0 without a database call, which is why this action
        // allows anonymous access.
        var count = CurrentUserId is { } id ? await cart.CountAsync(id, ct) : 0;
        return Ok(new { count });
    }

    private bool IsAjax => Request.Headers.XRequestedWith == "XMLHttpRequest";
}
