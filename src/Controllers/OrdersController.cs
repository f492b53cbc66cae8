/*
 * Lets a signed-in buyer list their orders, view one, render or download its invoice, and confirm
 * receipt of one seller's part of an order. Every action reads CurrentUserId with the
 * null-forgiving operator under the class-level Authorize attribute and passes it to OrderService
 * with the ids. Single-order lookups go through GetForUserAsync with both the order id and that
 * user id, and a null result becomes 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

[Authorize]
public class OrdersController : ShopControllerBase
{
    private readonly OrderService _orders;
    private readonly InvoiceService _invoices;

    public OrdersController(OrderService orders, InvoiceService invoices)
    {
        _orders = orders;
        _invoices = invoices;
    }

    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var orders = await _orders.GetUserOrdersAsync(CurrentUserId!.Value, ct);
        return View(orders);
    }

    public async Task<IActionResult> Details(long id, CancellationToken ct)
    {
        var order = await _orders.GetForUserAsync(id, CurrentUserId!.Value, ct);
        return order is null ? NotFound() : View(order);
    }

    /// <summary>
    /// download is forwarded to BuildAsync together with the site base URL, a link to this order's
    /// Details and a link back to this action with download=true, so the rendered invoice can offer
    /// both navigation and a download.
    /// </summary>
    public async Task<IActionResult> Invoice(long id, bool download = false, CancellationToken ct = default)
    {
        var order = await _orders.GetForUserAsync(id, CurrentUserId!.Value, ct);
        // An order that exists but has no invoice according to InvoiceService.HasInvoice gets the
        // same 404 as a missing one.
        if (order is null || !InvoiceService.HasInvoice(order))
            return NotFound();

        var model = await _invoices.BuildAsync(
            order,
            download,
            RequestBaseUrl!,
            Url.Action(nameof(Details), new { id })!,
            Url.Action(nameof(Invoice), new { id, download = true })!,
            ct);

        return InvoiceView(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConfirmReceipt(long sellerOrderId, long orderId, CancellationToken ct)
    {
        // Only sellerOrderId and the user id reach the service; orderId serves solely to redirect
        // back to the parent order's Details page after Success or Error records the outcome.
        var (ok, error) = await _orders.ConfirmReceiptAsync(CurrentUserId!.Value, sellerOrderId, ct);
        if (ok) Success("دریافت کالا تایید شد. سپاس از خرید شما!");
        else Error(error);
        return RedirectToAction(nameof(Details), new { id = orderId });
    }
}
