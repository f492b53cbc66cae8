using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace WebApplication6.Shop.Infrastructure;

public static class SecurityHeaders
{
    public static IApplicationBuilder UseShopSecurityHeaders(this IApplicationBuilder app)
    {
        // Headers are set before next(), since they can no longer change once the response has
        // started.
        return app.Use(async (context, next) =>
        {
            var headers = context.Response.Headers;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "SAMEORIGIN";
            headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
            headers["X-Permitted-Cross-Domain-Policies"] = "none";
            // Opener را از پنجره‌های دیگر جدا می‌کند و قابلیت‌های استفاده‌نشدهٔ مرورگر را خاموش می‌کند.
            headers["Cross-Origin-Opener-Policy"] = "same-origin";
            headers["Permissions-Policy"] = "camera=(), microphone=(), payment=(), usb=(), interest-cohort=()";
            await next();
        });
    }

    /// <summary>
    /// مسیر محتوای بارگذاری‌شده (تصاویر) را با سندباکسِ CSP سرو می‌کند تا SVGهای دارای اسکریپت
    /// حتی با باز کردن مسیر مستقیم، روی مبدأ سایت اجرا نشوند.
    /// </summary>
    public static StaticFileOptions UserContentOptions(IFileProvider fileProvider, string requestPath) => new()
    {
        FileProvider = fileProvider,
        RequestPath = requestPath,
        ServeUnknownFileTypes = false,
        OnPrepareResponse = context =>
        {
            var headers = context.Context.Response.Headers;
            // sandbox gives the document an opaque origin, so script in a served file cannot reach
            // site cookies or pages. default-src 'none' blocks everything but images and media.
            headers["Content-Security-Policy"] = "sandbox; default-src 'none'; img-src 'self'; media-src 'self'";
            headers["X-Content-Type-Options"] = "nosniff";
            // 604800 s is seven days.
            headers["Cache-Control"] = "public, max-age=604800";
        }
    };
}
