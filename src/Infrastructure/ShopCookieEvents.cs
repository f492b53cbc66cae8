/*
 * Checks each auth cookie's principal against current user state from UserStateCache. Unparseable
 * ids and missing or inactive users are rejected and signed out, and a changed admin flag reissues
 * the cookie. Lookup failures and aborted requests leave the session as it is.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Infrastructure;

public static class ShopCookieEvents
{
    public static async Task ValidatePrincipalAsync(CookieValidatePrincipalContext context)
    {
        var principal = context.Principal;
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return;
        }
        if (!int.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
        {
            await RejectAsync(context);
            return;
        }

        var services = context.HttpContext.RequestServices;
        var dbContext = services.GetRequiredService<ShopDbContext>();
        var cache = services.GetRequiredService<UserStateCache>();
        UserState? state;
        try
        {
            state = await cache.GetAsync(dbContext, userId, context.HttpContext.RequestAborted);
        }
        catch (OperationCanceledException) when (context.HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The client is gone, so the principal is left untouched and nothing is logged.
            return;
        }
        catch (Exception exception)
        {
            // خطای گذرای دیتابیس نباید همهٔ کاربران واردشده را خارج کند؛ نشست فعلی نگه داشته می‌شود.
            services.GetRequiredService<ILoggerFactory>()
                .CreateLogger(typeof(ShopCookieEvents))
                .LogError(exception, "سنجش کوکی ورود برای کاربر {UserId} ناموفق بود؛ نشست نگه داشته شد.", userId);
            return;
        }

        if (state is null || !state.IsActive)
        {
            await RejectAsync(context);
            return;
        }

        // Only the admin flag is compared, so a changed display name or phone alone keeps the old
        // claims. ShouldRenew makes the cookie handler write the rebuilt principal into a fresh
        // cookie.
        if (principal.IsInRole(ShopClaims.AdminRole) != state.IsAdmin)
        {
            context.ReplacePrincipal(ShopClaims.Build(state.Id, state.DisplayName, state.Phone, state.IsAdmin));
            context.ShouldRenew = true;
        }
    }

    /// <summary>
    /// RejectPrincipal makes this request anonymous, and signing out also deletes the cookie so
    /// later requests stop presenting it.
    /// </summary>
    private static async Task RejectAsync(CookieValidatePrincipalContext context)
    {
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    }
}
