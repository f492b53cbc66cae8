using System.Net;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// Whether a non-www host is redirected to its www form. The "Site:ForceWww" setting wins; the
/// configured value is the fallback while the setting is unset.
/// </summary>
public sealed class ForceWwwPolicy
{
    private readonly bool _configured;
    private volatile bool _enabled;

    public ForceWwwPolicy(bool configured)
    {
        _configured = configured;
        _enabled = configured;
    }

    public bool Enabled => _enabled;

    /// <summary>
    /// Re-reads the setting; called at startup and after the admin saves settings.
    /// </summary>
    public async Task RefreshAsync(SettingsService settings, CancellationToken ct = default)
    {
        _enabled = await settings.GetBoolAsync(SettingsService.Keys.ForceWww, _configured, ct);
    }
}

public static class ForceWwwExtensions
{
    /// <summary>
    /// Redirects (301) "example.com/path?q" to "www.example.com/path?q" while the policy is on.
    /// localhost and bare IP addresses are left alone.
    /// </summary>
    public static IApplicationBuilder UseForceWww(this IApplicationBuilder app)
    {
        var policy = app.ApplicationServices.GetRequiredService<ForceWwwPolicy>();
        return app.Use(async (context, next) =>
        {
            var host = context.Request.Host;
            if (policy.Enabled && host.HasValue
                && !host.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                && !host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !IPAddress.TryParse(host.Host, out _))
            {
                var www = host.Port is { } port ? new HostString("www." + host.Host, port) : new HostString("www." + host.Host);
                var request = context.Request;
                context.Response.Redirect(
                    $"{request.Scheme}://{www.ToUriComponent()}{request.PathBase.ToUriComponent()}{request.Path.ToUriComponent()}{request.QueryString.ToUriComponent()}",
                    permanent: true);
                return;
            }
            await next();
        });
    }
}
