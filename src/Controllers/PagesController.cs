/*
 * Serves published CMS pages by slug: fixed routes for about, terms and contact, plus a generic
 * page/{slug} route that sends system slugs to their canonical URLs with a permanent redirect. The
 * about, terms and page routes use the shop-public-page output cache policy. The contact GET has
 * none and prefills the form for signed-in users. The contact POST is rate limited under
 * contact-form and drops honeypot submissions. Other submissions go to ContactMessageService with
 * the user id and client IP, and then either redisplay the form with the error or redirect on
 * success. Both paths build the contact view through ContactViewAsync.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

/// <summary>
/// CMS static pages: about / terms pages and the contact page, which also
/// records form submissions.
/// </summary>
public class PagesController : ShopControllerBase
{
    private readonly ContentPageService _pages;
    private readonly ContactMessageService _messages;
    private readonly SettingsService _settings;

    public PagesController(ContentPageService pages, ContactMessageService messages,
        SettingsService settings)
    {
        _pages = pages;
        _messages = messages;
        _settings = settings;
    }

    /// <summary>
    /// About and Terms reuse ShowAsync with fixed slugs, so they return 404 whenever
    /// GetPublishedAsync finds nothing for that slug.
    /// </summary>
    [HttpGet("about")]
    [OutputCache(PolicyName = "shop-public-page")]
    public Task<IActionResult> About(CancellationToken ct) => ShowAsync("about", ct);

    [HttpGet("terms")]
    [OutputCache(PolicyName = "shop-public-page")]
    public Task<IActionResult> Terms(CancellationToken ct) => ShowAsync("terms", ct);

    [HttpGet("page/{slug}")]
    [OutputCache(PolicyName = "shop-public-page")]
    public async Task<IActionResult> Show(string slug, CancellationToken ct)
    {
        // System slugs have dedicated routes; a stray prefixed URL should land
        // on those canonical pages.
        if (ContentPageService.IsSystemSlug(slug))
            return RedirectPermanent(ShopUrls.Page(slug));

        return await ShowAsync(slug, ct);
    }

    private async Task<IActionResult> ShowAsync(string slug, CancellationToken ct)
    {
        var page = await _pages.GetPublishedAsync(slug, ct);
        // Every page, whatever its slug, renders through the shared Show view.
        return page is null ? NotFound() : View("Show", page);
    }

    [HttpGet("contact")]
    public async Task<IActionResult> Contact(CancellationToken ct)
    {
        var form = new ContactFormModel();
        // Anonymous visitors get an empty form; signed-in users get Name from their identity and
        // Phone from CurrentUserPhone.
        if (User.Identity?.IsAuthenticated == true)
        {
            form.Name = User.Identity.Name!;
            form.Phone = CurrentUserPhone;
        }
        return await ContactViewAsync(form, ct);
    }

    [HttpPost("contact")]
    [ValidateAntiForgeryToken]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("contact-form")]
    public async Task<IActionResult> Contact(ContactFormModel form, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(form.Website))
        {
            // Honeypot filled → silently pretend success.
            Success("پیام شما دریافت شد.");
            return Redirect(ShopUrls.Page("contact"));
        }

        // CurrentUserId is null for anonymous senders, and the IP string is null when the
        // connection has no remote address.
        var (ok, error) = await _messages.SubmitAsync(
            form, CurrentUserId, HttpContext.Connection.RemoteIpAddress?.ToString(), ct);
        if (!ok)
        {
            // On failure the form is rendered again rather than redirected, so the user's input
            // survives and FormError carries the service message.
            ViewData["FormError"] = error;
            return await ContactViewAsync(form, ct);
        }

        Success("پیام شما دریافت شد؛ به‌زودی پاسخ می‌دهیم.");
        // Redirecting after a successful POST means a browser refresh reloads the GET page instead
        // of resubmitting the message.
        return Redirect(ShopUrls.Page("contact"));
    }

    private async Task<IActionResult> ContactViewAsync(ContactFormModel form, CancellationToken ct)
    {
        // If no published contact page exists, both the contact GET and a rejected POST return 404
        // instead of showing the form.
        var page = await _pages.GetPublishedAsync("contact", ct);
        if (page is null) return NotFound();

        // The four support settings are awaited one after another, so each render performs four
        // separate lookups through SettingsService.
        var vm = new ContactPageViewModel
        {
            Page = page,
            Form = form,
            Phone = await _settings.GetAsync("Site:SupportPhone", ct),
            Email = await _settings.GetAsync("Site:SupportEmail", ct),
            Address = await _settings.GetAsync("Site:Address", ct),
            WorkingHours = await _settings.GetAsync("Site:WorkingHours", ct),
        };

        return View("Contact", vm);
    }
}
