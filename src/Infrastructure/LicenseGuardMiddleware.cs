using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// While the license is enforced and not valid, every request except the license pages, the
/// health check and the error page is redirected to /License/Required.
/// </summary>
public sealed class LicenseGuardMiddleware
{
    private readonly RequestDelegate _next;

    public LicenseGuardMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, LicenseService licenses)
    {
        var path = context.Request.Path;
        if (path.StartsWithSegments("/License", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/healthz", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/Home/Error", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        var state = await licenses.GetStateAsync(context.Request.Host.Host, context.RequestAborted);
        if (state.IsEnforced && !state.IsValid)
        {
            context.Response.Redirect("/License/Required");
            return;
        }

        await _next(context);
    }
}
