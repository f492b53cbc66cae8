using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using WebApplication6.Shop.Infrastructure.Payment;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

public abstract class ShopControllerBase : Controller
{
    /// <summary>
    /// Null when the name-identifier claim is missing or not an integer, e.g. for anonymous
    /// requests.
    /// </summary>
    protected int? CurrentUserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
    protected string? CurrentUserPhone => User.FindFirstValue(ClaimTypes.MobilePhone);
    protected bool IsAdmin => User.IsInRole("Admin");

    /// <summary>
    /// Request.Path excludes the query string, so the default return URL loses any query
    /// parameters.
    /// </summary>
    protected IActionResult RedirectToLogin(string? returnUrl = null) => RedirectToAction("Login", "Account", new { returnUrl = returnUrl ?? Request.Path.Value });
    protected string RequestBaseUrl => $"{Request.Scheme}://{Request.Host}";

    protected IActionResult InvoiceView(InvoiceViewModel model)
    {
        // no-store keeps invoices, which hold per-user data, out of browser and shared caches.
        Response.Headers.CacheControl = "private, no-store";

        // Without the attachment header the invoice renders inline in the browser.
        if (model.IsDownload)
        {
            Response.Headers.ContentDisposition =
                $"attachment; filename=\"{InvoiceService.FileName(model.Order)}\"";
        }

        return View("Invoice", model);
    }
    protected void Success(string message) => TempData["Success"] = message;
    protected void Error(string message) => TempData["Error"] = message ?? "عملیات ناموفق بود.";
}
