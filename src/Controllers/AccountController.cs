/*
 * Handles account actions for signed-in and anonymous shoppers: login page, code sending and
 * checking (delegated to SyberexAuthService and rate-limited under the "otp" policy), cookie
 * sign-out, the profile page, display-name edits and address-book management. Every query scopes
 * rows by CurrentUserId, so a shopper can only read or change their own user and address records.
 * Address actions keep at most one default per user: saving with IsDefault clears the others, and
 * deleting promotes the newest remaining address when no default is left.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

public class AccountController : ShopControllerBase
{
    private readonly ShopDbContext _db;
    private readonly SyberexAuthService _auth;
    private readonly SettingsService _settings;

    public AccountController(ShopDbContext db, SyberexAuthService auth, SettingsService settings)
    {
        _db = db;
        _auth = auth;
        _settings = settings;
    }

    [HttpGet]
    public IActionResult Login(string? returnUrl)
    {
        // An already signed-in visitor is sent on at once. Url.IsLocalUrl rejects absolute or
        // off-site targets, so a foreign returnUrl falls back to "/" and is never handed to the
        // view.
        if (User.Identity?.IsAuthenticated == true)
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl! : "/");
        ViewBag.ReturnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : null;
        ViewBag.IsConfigured = _auth.IsConfigured;
        return View();
    }

    public record SendBody(string? Phone);

    [HttpPost]
    [EnableRateLimiting("otp")]
    public async Task<IActionResult> SendCode([FromBody] SendBody body, CancellationToken ct)
    {
        // A missing JSON body becomes an empty phone, so validation is left to the service, whose
        // error is returned in a 400 response.
        var r = await _auth.SendCodeAsync(body?.Phone ?? string.Empty, ct);
        if (!r.Success) return BadRequest(new { ok = false, error = r.Error });
        return Ok(new { ok = true, requestId = r.RequestId, devCode = r.DevCode });
    }

    public record VerifyBody(string? Phone, string? Code, string? RequestId);

    [HttpPost]
    [EnableRateLimiting("otp")]
    public async Task<IActionResult> VerifyCode([FromBody] VerifyBody body, CancellationToken ct)
    {
        var r = await _auth.VerifyCodeAsync(
            body?.Phone ?? string.Empty,
            body?.Code ?? string.Empty,
            body?.RequestId,
            ct);
        if (!r.Success) return BadRequest(new { ok = false, error = r.Error });
        // The response relies on r.User being set whenever Success is true, and falls back to the
        // phone when no display name is stored.
        return Ok(new { ok = true, name = r.User!.DisplayName ?? r.User.Phone });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout()
    {
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return RedirectToAction("Index", "Home");
    }

    // ───── حساب کاربری (پروفایل در بدنه صفحه) ─────
    [Authorize]
    public async Task<IActionResult> Profile(CancellationToken ct)
    {
        // AsNoTracking is enough because the loaded user is only rendered. No matching row, such
        // as a cookie for a removed user, sends the visitor back to login.
        var user = await _db.Users.AsNoTracking()
            .Include(u => u.Addresses)
            .Include(u => u.Seller)
            .FirstOrDefaultAsync(u => u.Id == CurrentUserId, ct);
        if (user == null) return RedirectToLogin();
        // "Sellers:Enabled" is read with true as the value passed for the fallback case.
        ViewBag.AffiliateEnabled = await _settings.GetBoolAsync("Sellers:Enabled", true, ct);
        // تعداد سفارش‌های واقعی (پرداخت‌شده و بعدی) — پرداخت ناموفق حساب نمی‌شود.
        ViewBag.OrderCount = await _db.Orders.CountAsync(
            o => o.UserId == user.Id && o.Status != OrderStatus.AwaitingPayment, ct);
        return View(user);
    }

    // آدرس‌ها رکوردهای جداگانه‌اند؛ پیش‌فرض بالای فهرست می‌نشیند.
    [Authorize]
    [HttpGet]
    public async Task<IActionResult> MyAddresses(CancellationToken ct)
        => View(await _db.Addresses.AsNoTracking()
            .Where(a => a.UserId == CurrentUserId)
            .OrderByDescending(a => a.IsDefault).ThenByDescending(a => a.Id)
            .ToListAsync(ct));

    [Authorize]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveName(string displayName, CancellationToken ct)
    {
        // فقط همین یک گزارهٔ DB (بدون تراکنش برای هر ورودی نام)
        await _db.Users.Where(u => u.Id == CurrentUserId)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.DisplayName, displayName), ct);
        Success("نام شما به‌روزرسانی شد.");
        return RedirectToAction(nameof(Profile));
    }

    // فهرست آدرس‌های ذخیره‌شده به‌صورت JSON — آدرس‌ها رکوردهای جدا
    // هستند و پیش‌فرض بالای فهرست می‌نشیند.
    [Authorize]
    [HttpGet]
    public async Task<IActionResult> Addresses(CancellationToken ct)
    {
        // IsDefault descending puts the default first, then newest by Id. For example, ids 3
        // (default), 5 and 7 come out as 3, 7, 5.
        var addresses = await _db.Addresses.AsNoTracking()
            .Where(a => a.UserId == CurrentUserId)
            .OrderByDescending(a => a.IsDefault).ThenByDescending(a => a.Id)
            .ToListAsync(ct);
        return Ok(addresses.Select(a => new
        {
            a.Id, a.Title, a.FullName, a.Phone, a.Province, a.City, a.AddressLine, a.PostalCode,
            a.Latitude, a.Longitude, a.IsDefault
        }));
    }

    public record AddressBody(
        int? Id,
        string? Title,
        string? FullName,
        string? Phone,
        string? Province,
        string? City,
        string? AddressLine,
        string? PostalCode,
        double? Latitude,
        double? Longitude,
        bool IsDefault);

    // افزودن یا ویرایش یک آدرس با شناسه
    [Authorize]
    [HttpPost]
    public async Task<IActionResult> SaveAddress([FromBody] AddressBody body, CancellationToken ct)
    {
        if (body == null || string.IsNullOrWhiteSpace(body.AddressLine) || string.IsNullOrWhiteSpace(body.FullName))
            return BadRequest(new { ok = false, error = "نام گیرنده و نشانی الزامی است." });

        var userId = CurrentUserId!.Value;
        // The lookup also matches on userId, so an unknown Id or one owned by another user edits
        // nothing and a new address is added instead.
        var address = body.Id is { } aid and > 0
            ? await _db.Addresses.FirstOrDefaultAsync(a => a.Id == aid && a.UserId == userId, ct)
            : null;
        if (address == null)
        {
            address = new UserAddress { UserId = userId };
            _db.Addresses.Add(address);
        }
        // Phone becomes an empty string when absent, while the other optional text fields stay
        // null.
        address.Title = string.IsNullOrWhiteSpace(body.Title) ? "آدرس من" : body.Title.Trim();
        address.FullName = body.FullName.Trim();
        address.Phone = body.Phone?.Trim() ?? string.Empty;
        address.Province = body.Province?.Trim();
        address.City = body.City?.Trim();
        address.AddressLine = body.AddressLine.Trim();
        address.PostalCode = body.PostalCode?.Trim();
        address.Latitude = body.Latitude;
        address.Longitude = body.Longitude;
        // فقط یک گزاره: پیش‌فرض‌های دیگر کاربر را پاک کن تا همان رکورد فعال بماند
        if (body.IsDefault)
        {
            // This bulk update runs immediately, before SaveChanges. For a new address Id is still
            // 0, so it clears every existing default of the user. When IsDefault is false, the
            // flag on an existing address is left as it was.
            await _db.Addresses.Where(a => a.UserId == userId && a.Id != address.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.IsDefault, false), ct);
            address.IsDefault = true; // jetzt bekommt auch die (zukünftige) Adresse den Marker
        }
        await _db.SaveChangesAsync(ct);
        // After SaveChanges, EF has filled in the generated key, so a new address returns its real
        // id.
        return Ok(new { ok = true, id = address.Id });
    }

    [Authorize]
    [HttpDelete]
    public async Task<IActionResult> DeleteAddress(int id, CancellationToken ct)
    {
        var userId = CurrentUserId!.Value;
        // An id the user does not own deletes zero rows, and the call still answers ok.
        await _db.Addresses.Where(a => a.Id == id && a.UserId == userId).ExecuteDeleteAsync(ct);
        // اگر آدرس پیش‌فرض حذف شد، جدیدترین را پیش‌فرض کن
        if (!await _db.Addresses.AnyAsync(a => a.UserId == userId && a.IsDefault, ct))
        {
            // If the default was removed, the highest Id left becomes the new default. For
            // example, deleting default 3 from 3, 5 and 7 promotes 7. With no addresses left,
            // newest is null and nothing changes.
            var newest = await _db.Addresses.Where(a => a.UserId == userId)
                .OrderByDescending(a => a.Id).Select(a => (int?)a.Id).FirstOrDefaultAsync(ct);
            if (newest != null)
                await _db.Addresses.Where(a => a.Id == newest)
                    .ExecuteUpdateAsync(s => s.SetProperty(a => a.IsDefault, true), ct);
        }
        return Ok(new { ok = true });
    }

}
